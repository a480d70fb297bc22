using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// This class provides designer methods to manage auxiliary power supplies. 
    /// </summary>
    public static class AuxiliaryPowerSupplyDesigner
    {
        /// <summary>
        /// The method add a relation between the bus device and an auxiliary power supply.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="ps">The auxiliary power supply.</param>
        public static void SetAuxiliaryPowerSupply(this BusDevice device, BusDevice ps)
        {
            // A null supply passes the type check and clears the link. Any other non-null type is
            // rejected before anything is changed.
            if (ps != null && ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The device must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps");

            device.AuxiliaryPowerSupply = ps;
            // Each call persists the device at once. Linking several devices saves each one
            // separately.
            device.Save();
        }

        /// <summary>
        /// Gets the power of the auxiliary power supply.
        /// </summary>
        /// <param name="ps">The auxiliary power supply.</param>
        /// <returns>The power of the auxiliary power supply.</returns>
        public static double GetPower(BusDevice ps)
        {
            // Unlike the CatalogProduct overload, no type check is made. A device of another type
            // reaches the AuxiliaryPowerSupplyProduct cast, which fails unless its extension is of
            // that type.
            if (ps.BusType == BusType.Tp1PowerSupply)
            {
                // A TP1 supply reports its auxiliary output through AuxPower, not Power.
                Tp1PowerSupplyProduct tp1 = (Tp1PowerSupplyProduct)ps.Product.Extension;
                return tp1.AuxPower;
            }

            AuxiliaryPowerSupplyProduct aux = (AuxiliaryPowerSupplyProduct)ps.Product.Extension;
            return aux.Power;
        }

        /// <summary>
        /// Gets the power of the auxiliary power supply.
        /// </summary>
        /// <param name="ps">The auxiliary power supply.</param>
        /// <returns>The power of the auxiliary power supply.</returns>
        public static double GetPower(CatalogProduct ps)
        {
            if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The product must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps");

            if (ps.BusType == BusType.Tp1PowerSupply)
            {
                Tp1PowerSupplyProduct tp1 = (Tp1PowerSupplyProduct)ps.Extension;
                return tp1.AuxPower;
            }

            AuxiliaryPowerSupplyProduct aux = (AuxiliaryPowerSupplyProduct)ps.Extension;
            return aux.Power;
        }

        /// <summary>
        /// Gets the type of the auxialliary power supply.
        /// </summary>
        /// <param name="ps">The auxiliary power supply.</param>
        /// <returns>The type of the auxialliary power supply.</returns>
        public static AuxiliaryPowerSupplyType GetType(BusDevice ps)
        {
            // A TP1 supply is always treated as _24VDC, whatever its product data holds.
            if (ps.BusType == BusType.Tp1PowerSupply)
                return AuxiliaryPowerSupplyType._24VDC;

            AuxiliaryPowerSupplyProduct aux = (AuxiliaryPowerSupplyProduct)ps.Product.Extension;
            return aux.Type;
        }

        /// <summary>
        /// Gets the type of the auxialliary power supply.
        /// </summary>
        /// <param name="ps">The auxiliary power supply.</param>
        /// <returns>The type of the auxialliary power supply.</returns>
        public static AuxiliaryPowerSupplyType GetType(CatalogProduct ps)
        {
            if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The product must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps");

            if (ps.BusType == BusType.Tp1PowerSupply)
                return AuxiliaryPowerSupplyType._24VDC;

            AuxiliaryPowerSupplyProduct aux = (AuxiliaryPowerSupplyProduct)ps.Extension;
            return aux.Type;
        }

        public static double GetConsumedPower(BusDevice ps)
        {
            if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The device must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps");

            double power = 0;
            // Sums the consumption of every BUS_DEVICE row linked to this supply id. With no
            // linked rows the result is 0.
            using (ForwardRecordset rs = Db.Forward("select * from BUS_DEVICE where BDEV_AUXPOWERSUPPLY = " + ps.Id, false))
            {
                while (!rs.EOF)
                {
                    BusDevice device = new BusDevice();
                    device.Load(rs);

                    power += GetAuxiliaryConsumption(device);

                    // Without MoveNext the loop would never reach EOF.
                    rs.MoveNext();
                }
            }
            return power;
        }

        public static double GetAuxiliaryConsumption(this BusDevice dev)
        {
            // A device without this attribute counts as drawing nothing.
            string val = GetAttributeValue(dev, "consumption-aux");

            if (val == null)
                return 0;

            // The value is parsed with the invariant culture, so the decimal separator is '.'.
            // Non-numeric text throws a FormatException.
            return double.Parse(val, CultureInfo.InvariantCulture);
        }

        public static AuxiliaryPowerSupplyType GetRequiredAuxiliaryPowerSupplyType(this BusDevice dev)
        {
            string val = GetAttributeValue(dev, "consumption-aux-type");

            // An empty or blank value means any supply type is accepted.
            if (string.IsNullOrWhiteSpace(val))
                return AuxiliaryPowerSupplyType.All;

            // The value must be integer text. The enum cast does not check that the number is a
            // defined member.
            return (AuxiliaryPowerSupplyType)Int32.Parse(val);
        }

        private static string GetAttributeValue(BusDevice dev, string attrId)
        {
            BusAttribute attr = dev.GetAttribute(attrId, true);
            if (attr != null)
                return attr.Value;
            return null;
        }

        /// <summary>
        /// Checks for auxiliary power supplies that supply no device.
        /// </summary>
        /// <param name="inst">The project or library installation in which to make the check.</param>
        /// <returns>List of unused auxiliary power supplies.</returns>
        public static IReadOnlyCollection<BusDevice> CheckUnusedPowerSupplies(Installation inst)
        {
            List<BusDevice> list = new List<BusDevice>();
            // Only AuxiliaryPowerSupply devices are checked, so TP1 supplies are never reported as
            // unused.
            IReadOnlyCollection<BusDevice> devices = inst.GetBusDevices(BusType.AuxiliaryPowerSupply);
            foreach (BusDevice device in devices)
            {
                if (GetConsumedPower(device) == 0)
                {
                    list.Add(device);
                }
            }
            return list;
        }

        /// <summary>
        /// Check if an auxialliary power supply is required.
        /// </summary>
        /// <param name="inst">The project or library installation in which to make the check.</param>
        /// <returns>List of devices missing auxiliary power supply.</returns>
        public static IReadOnlyCollection<BusDevice> CheckMissingPowerSupplies(Installation inst)
        {
            List<BusDevice> list = new List<BusDevice>();
            IEnumerable<BusDevice> devices = inst.GetDevices(DeviceType.Bus).Cast<BusDevice>();
            foreach (BusDevice device in devices)
            {
                // A device with zero or no consumption-aux value is never reported, even without a
                // supply.
                if (device.GetAuxiliaryConsumption() > 0 && device.AuxiliaryPowerSupply == null)
                    list.Add(device);
            }
            return list;
        }

        /// <summary>
        /// Each tuple is (code, supply id, consumed power, value). Code 1 means overloaded, and the
        /// value is the supply's own power. Code 2 means a smaller catalog size would do, and the
        /// value is that size.
        /// </summary>
        public static IEnumerable<Tuple<int, int, double, double>> CheckConsumedPowers(Installation inst)
        {
            List<Tuple<int, int, double, double>> list = new List<Tuple<int, int, double, double>>();
            List<AuxiliaryPowerSupplyProduct> psuList = new List<AuxiliaryPowerSupplyProduct>();
            // Only non-deprecated AuxiliaryPowerSupply products are candidates. TP1 products are
            // never suggested.
            foreach (CatalogProduct p in LibraryManager.CatalogWithoutDeprecated)
            {
                if (p.BusType == BusType.AuxiliaryPowerSupply)
                {
                    psuList.Add((AuxiliaryPowerSupplyProduct)p.Extension);
                }
            }

            IReadOnlyCollection<BusDevice> auxPsus = inst.GetBusDevices(BusType.AuxiliaryPowerSupply);
            foreach (BusDevice auxiliaryPowerSupply in auxPsus)
            {
                double consumedPower = GetConsumedPower(auxiliaryPowerSupply);
                // Supplies drawing nothing are skipped here and reported by
                // CheckUnusedPowerSupplies instead.
                if (consumedPower > 0)
                {
                    double power = GetPower(auxiliaryPowerSupply);
                    // Consumption equal to the rated power is not an overload.
                    if (consumedPower > power)
                    {
                        // If too much power is consumed, bad coherency
                        list.Add(new Tuple<int, int, double, double>(1, auxiliaryPowerSupply.Id, consumedPower, power));
                    }
                    else
                    {
                        // If suggested size is available, bad performance
                        double newSize = 0;
                        foreach (AuxiliaryPowerSupplyProduct aux in psuList)
                        {
                            if (aux.Type == GetType(auxiliaryPowerSupply))
                            {
                                // Both bounds are strict. With power 100, consumption 40 and
                                // same-type sizes 30, 40, 60, 80 and 160, the candidates are 60
                                // and 80, and 60 is chosen. A 40 product is never suggested for 40
                                // consumed.
                                if (aux.Power > consumedPower && aux.Power < power)
                                {
                                    // 0 marks "nothing found yet". A real size is always above
                                    // consumedPower, which is above 0, so the two cannot be
                                    // confused.
                                    if (newSize == 0)
                                        newSize = aux.Power;
                                    else if (aux.Power < newSize)
                                        newSize = aux.Power;
                                }
                            }
                        }
                        
                        if (newSize > 0)
                            list.Add(new Tuple<int, int, double, double>(2, auxiliaryPowerSupply.Id, consumedPower, newSize));
                    }
                }
            }

            // TP1 supplies are only checked for overload and never get a smaller-size suggestion.
            IReadOnlyCollection<BusDevice> tp1Psu = inst.GetBusDevices(BusType.Tp1PowerSupply);
            foreach (BusDevice tp1 in tp1Psu)
            {
                double consumedPower = GetConsumedPower(tp1);
                if (consumedPower > 0)
                {
                    double power = GetPower(tp1);
                    if (consumedPower > power) // If too much power is consumed, bad coherency
                        list.Add(new Tuple<int, int, double, double>(1, tp1.Id, consumedPower, power));
                }
            }

            return list;
        }
    }
}
