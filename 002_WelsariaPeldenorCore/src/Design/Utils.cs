/*
 * Design helpers for recursive device removal under a domain, comma-separated id lists from a
 * recordset, and round-half-up.
 */
using Welsaria.Peldenor.Core.Model;
using System;

namespace Welsaria.Peldenor.Core.Design
{
    static class Utils
    {
        /// <summary>
        /// Children are handled before this domain's own devices; the domains themselves are not
        /// deleted.
        /// </summary>
        public static void RemoveDomainRec(Domain dom)
        {
            foreach(var d in dom.GetChildren())
            {
                RemoveDomainRec(d);
            }
            foreach(var dev in dom.GetDevices())
            {
                DomainDesigner.DeleteDevice(dom, dev, true);
            }
        }

        public static string GetIdsFromRS(Recordset rs, string idField)
        {
            string s = "";
            while (!rs.EOF)
            {
                s += rs.Int(idField, 0) + ",";
                rs.MoveNext();
            }

            return s.TrimEnd(',');
        }

        public static double RoundAsymArith(double x, double factor = 1)
        {
            // Example: 1.25 with factor 10 gives (int)13.0 / 10 = 1.3; the cast truncates toward
            // zero, so -2.5 gives -2.
            return (int)(x * factor + 0.5) / factor;
        }
    }
}
