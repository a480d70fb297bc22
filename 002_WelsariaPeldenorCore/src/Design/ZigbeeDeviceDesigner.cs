using System;
using System.Collections.Generic;
using System.Linq;

using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Static helpers that read and change the wireless address of a project device, and look up
    /// Zigbee products and their settings in the catalogue.
    /// </summary>
    public static class ZigbeeDeviceDesigner
    {
        #region Methods

        /// <summary>
        /// Check whether the address is free, i.e. not used by a device
        /// in the project.
        /// </summary>
        /// <returns>
        /// The Id of the Device that already uses the given address or
        /// 0 if no such device exists.
        /// </returns>
        public static int CheckAddressFree(BusDevice device, string address)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            if (address == null)
                throw new ArgumentNullException("address");

            // The device's own row is excluded, so checking the address it already has does not
            // count as a conflict. With no matching row, IntScalar's default of 0 is returned.
            string sql = "select DEV_ID from ZIGBEE_DEVICE" +
                " where ZDEV_ADDRESS = " + Db.Str(address) +
                " and DEV_ID <> " + device.Id;
            return Db.IntScalar(sql, 0);
        }

        /// <summary>
        /// Change a Zigbee device address in the project.
        /// </summary>
        public static void UpdateAddress(BusDevice device, string address)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            Db.BeginTrans();
            try
            {
                // A non-Zigbee physical device makes this cast throw inside the try, so the
                // transaction is rolled back.
                ZigbeeDevice zigbeeDevice = (ZigbeeDevice)device.PhysicalDevice;

                // The bus state is reset only when the address really changes, and in the same
                // transaction as the save, so both are kept or both are undone.
                if (address != zigbeeDevice.Address)// if address is changed
                {
                    BusDeviceDesigner.SetBusState(device, BusDeviceBusState.Localized, false);
                }
                zigbeeDevice.Address = address;
                zigbeeDevice.Save();

                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Get the Zigbee address of a bus device in the project.
        /// </summary>
        public static string GetAddress(BusDevice device)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            ZigbeeDevice zigbeeDevice = (ZigbeeDevice)device.PhysicalDevice;

            return zigbeeDevice.Address;
        }

        /// <summary>
        /// Find the product (preferring non deprecated) in the Common Catalog that matches the given supported model.
        /// </summary>
        public static Product FindProductBySupportedModel(string model)
        {
            // Concat is lazy, so the full catalogue is only searched when no non-deprecated
            // product matches. A deprecated product is therefore returned only as a fallback, and
            // null when nothing matches.
            var cp = LibraryManager.CatalogWithoutDeprecated.Concat(LibraryManager.Catalog).FirstOrDefault(a =>
                a.Extension is ZigbeeProduct zp && zp.SupportedModel == model
            );

            return cp == null ? null : LibraryManager.GetProduct(cp.Id);
        }

        public static IReadOnlyCollection<ZigbeeParameter> GetZigbeeParameters(Product product)
        {
            if (product == null)
                throw new ArgumentNullException(nameof(product));

            // Checking the bus type before the casts below turns a wrong product into an
            // ArgumentException instead of an InvalidCastException.
            if (product.BusType != BusType.Zigbee)
                throw new ArgumentException($"Unsupported bus type: {product.BusType}", nameof(product));

            var zigbeeProduct = (ZigbeeProduct)product.Extension;
            var devParams = zigbeeProduct.Parameters;
            var channels = product.Channels.Select(a => a.Extension).Cast<ZigbeeChannel>();
            var chanParams = channels.SelectMany(a => a.Parameters);
            // Device-level parameters come first, followed by channel parameters in channel order.
            // Only configurable ones are kept.
            return devParams.Concat(chanParams).Where(a => a.Parameter.IsConfigurable).ToList();
        }

        #endregion
    }
}
