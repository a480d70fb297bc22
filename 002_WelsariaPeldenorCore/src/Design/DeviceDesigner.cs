/*
 * Extension methods that save devices and manage each device's position on domain maps in
 * DEVICE_MAP, keyed by domain id, device id and device type. SetMap writes or updates the row and
 * copies the coordinates into the in-memory Map only for the device's own domain when the map is
 * loaded. DeleteMap removes the row and resets Map for that domain. Further helpers check the
 * product tag for dynamic icon support and build an Icon from the device's "icon" attribute.
 */
using Welsaria.Peldenor.Core.Library;
using NLog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Welsaria.Peldenor.Core.Design
{
    public static class DeviceDesigner
    {
        /// <summary>
        /// The bus case calls ModifyDevice on the value cast to BusDevice; power and every other
        /// device type only call Save.
        /// </summary>
        public static void ModifyDevice(this AbstractDevice source)
        {
            switch (source.DeviceType)
            {
                case DeviceType.Bus:
                    ((BusDevice)source).ModifyDevice();
                    break;
                case DeviceType.Power:
                    source.Save();
                    break;
                default:

                    source.Save();
                    break;
            }
        }

        public static void SetMap(this AbstractDevice dev,
                                  double x,
                                  double y)
        {
            // Stores the position on the device's own current domain.
            SetMap(dev, dev.Domain, x, y);
        }

        public static void SetMap(this AbstractDevice dev,
                                  Domain domain,
                                  double x,
                                  double y)
        {
            string strSql = "select * from DEVICE_MAP";
            strSql += " where DOM_ID = " + domain.Id;
            strSql += " and DEV_ID = " + dev.Id;
            strSql += " and DEV_TYPE = " + (int)dev.DeviceType;
            // The query selects the row for this domain, device and type; if none exists a new one
            // is added, otherwise the existing row is overwritten, keeping one position per key.
            using (DynaRecordset rc = Db.InsertNoAutoIncrement(strSql))
            {
                if (rc.EOF)
                {
                    rc.AddNew();
                }
                rc["DOM_ID"] = domain.Id;
                rc["DEV_ID"] = dev.Id;
                rc["DEV_TYPE"] = dev.DeviceType;
                rc["MAP_LEFT"] = x;
                rc["MAP_TOP"] = y;
                rc.Update();
            }

            // Positions for other domains are written to the database only; the in-memory Map
            // reflects just the device's own domain.
            if (dev.Map.IsLoaded &&
                domain.Equals(dev.Domain))
            {
                dev.Map.X = x;
                dev.Map.Y = y;
            }
        }

        public static void DeleteMap(this AbstractDevice dev,
                                     Domain domain)
        {
            string strSql = "delete from DEVICE_MAP ";
            strSql += " where DOM_ID = " + domain.Id;
            strSql += " and DEV_ID = " + dev.Id;
            strSql += " and DEV_TYPE = " + (int)dev.DeviceType;
            // Deleting a missing row has no effect, so calling this for an unmapped domain is
            // harmless.
            Db.Exec(strSql);

            if (domain.Equals(dev.Domain))
            {
                // Unlike SetMap, this resets the map whether or not it was loaded.
                dev.Map.Reset();
            }
        }

        public static IReadOnlyCollection<Domain> GetMappedDomains(this AbstractDevice dev)
        {
            List<Domain> domains = new List<Domain>();
            // Rows are matched by device id and type across all domains, and each domain is loaded
            // with its own LoadFromId call, one per row.
            using (ForwardRecordset rc = Db.Forward("select DOM_ID from DEVICE_MAP where DEV_ID = " + dev.Id + " and DEV_TYPE = " + (int)dev.DeviceType, false))
            {
                while (!rc.EOF)
                {
                    Domain domain = new Domain();
                    domain.LoadFromId(rc.Int("DOM_ID", 0));
                    domains.Add(domain);

                    rc.MoveNext();
                }
            }

            return domains;
        }

        /// <summary>
        /// Gets a Boolean value indicating if this device supports the dynamic icon.
        /// </summary>
        /// <param name="dev">The device to verify.</param>
        /// <returns>Returns a Boolean value indicating if the given device supports the dynamic icon.</returns>
        public static bool SupportsDynamicIcon(this AbstractDevice dev)
        {
            Product product = null;
            if (dev is PowerDevice powDev)
            {
                product = powDev.Product;
            }
            else if (dev is BusDevice busDev)
            {
                product = busDev.Product;
            }
            // Devices that are neither power nor bus devices have no product here and report
            // false.
            return product != null && product.HasTag("with-dynamic-icon");
        }

        public static Icon GetDynamicIcon(this AbstractDevice dev)
        {
            BusAttribute attr = null;
            if (dev is PowerDevice powDev)
            {
                attr = powDev.GetAttribute("icon", true);
            }
            else if (dev is BusDevice busDev)
            {
                attr = busDev.GetAttribute("icon", false);
            }

            if (attr != null)
            {
                // The attribute value is base64 image data; an invalid value makes
                // FromBase64String throw. The same bytes fill all four sizes, and the base64 text
                // itself serves as the Id.
                byte[] bytes = System.Convert.FromBase64String(attr.Value);
                return new Icon
                        {
                            Id = attr.Value,
                            ImageTiny = bytes,
                            ImageSmall = bytes,
                            ImageMedium = bytes,
                            ImageLarge = bytes
                        };
            }

            // Null is returned when the device has no "icon" attribute or is neither a power nor a
            // bus device.
            return null;
        }
    }
}
