using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Methods affecting any device
    /// </summary>
    public static class DeviceDesigner
    {
        /// <summary>
        /// Apply device changes to the database
        /// </summary>
        /// <param name="source"></param>
        public static void ModifyDevice(this AbstractDevice source)
        {
            // Check the source device type to provide convenience
            switch (source.DeviceType)
            {
                case DeviceType.Bus:
                    BusDeviceDesigner.ModifyDevice((BusDevice)source);
                    break;
                case DeviceType.Power:
                // Power and unknown device types are saved directly without bus-specific handling.
                default:
                    source.Save();
                    break;
            }
        }

        /// <summary>
        /// Map the device in the map of its domain
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public static void SetMap(this AbstractDevice dev, double x, double y)
        {
            // Uses the device's own domain, and only that mapping updates the in-memory Map.
            SetMap(dev, dev.Domain, x, y);
        }

        /// <summary>
        /// Map the device in the map of the given domain
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="domain"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public static void SetMap(this AbstractDevice dev, Domain domain, double x, double y)
        {
            // Perform mapping
            string sql = "select * from DEVICE_MAP";
            sql += " where DOM_ID = " + domain.Id;
            sql += " and DEV_ID = " + dev.Id;
            sql += " and DEV_TYPE = " + (int)dev.DeviceType;
            // This acts as an upsert: the existing row for this domain, device and type is
            // updated, or one is added when none exists.
            using (DynaRecordset rs = Db.InsertNoAutoIncrement(sql))
            {
                if (rs.EOF)
                    rs.AddNew();
                rs["DOM_ID"] = domain.Id;
                rs["DEV_ID"] = dev.Id;
                rs["DEV_TYPE"] = dev.DeviceType;
                rs["MAP_LEFT"] = x;
                rs["MAP_TOP"] = y;
                rs.Update();
            }
            // The cached map position is refreshed only when it is loaded and the domain is the
            // device's own, and other domains are updated only in the database.
            if (dev.Map.IsLoaded && domain.Equals(dev.Domain))
            {
                dev.Map.X = x;
                dev.Map.Y = y;
            }
        }

        /// <summary>
        /// Remove the device from the map of the given domain
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="domain"></param>
        public static void DeleteMap(this AbstractDevice dev, Domain domain)
        {
            // Perform unmapping
            string sql = "delete from DEVICE_MAP ";
            sql += " where DOM_ID = " + domain.Id;
            sql += " and DEV_ID = " + dev.Id;
            sql += " and DEV_TYPE = " + (int)dev.DeviceType;
            Db.Exec(sql);
            // The in-memory map is reset only for the device's own domain.
            if (domain.Equals(dev.Domain))
                dev.Map.Reset();
        }

        /// <summary>
        /// Get a list of domains where the given device is mapped
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static IReadOnlyCollection<Domain> GetMappedDomains(this AbstractDevice dev)
        {
            List<Domain> result = new List<Domain>();
            using (ForwardRecordset rs = Db.Forward("select DOM_ID from DEVICE_MAP where DEV_ID = " + dev.Id + " and DEV_TYPE = " + (int)dev.DeviceType))
                while (!rs.EOF)
                {
                    // One Domain is loaded per mapping row, so each row costs an extra lookup.
                    Domain dom = new Domain();
                    dom.LoadFromId(rs.Int("DOM_ID"));
                    result.Add(dom);
                    rs.MoveNext();
                }
            return result;
        }
    }
}
