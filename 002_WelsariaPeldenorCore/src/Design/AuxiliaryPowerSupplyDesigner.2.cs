using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.AuxiliaryPowerSupply;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Library.Products.Tp1PowerSupply;


namespace Welsaria.Peldenor.Core.Design
{
    /**
     * POWER SUPPLY related function.
     **/
    public static class AuxiliaryPowerSupplyDesigner
    {
        /// <summary>
        /// Set the power supply connected to this device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="ps"></param>
        public static void SetAuxiliaryPowerSupply(this BusDevice device, BusDevice ps)
        {
            // A null ps is allowed and detaches the current supply; any non-null device must be an
            // auxiliary or TP1 power supply.
            if (ps != null && ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The device must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps"); ;
            device.AuxiliaryPowerSupply = ps;
            // Persists immediately, so each call writes the device to the database.
            device.Save();
        }


        /// <summary>
        /// Retrieve the power offered by this power supply
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static double GetPower(BusDevice ps)
        {
            // TP1 supplies report their auxiliary output through AuxPower; other types are cast to
            // AuxiliaryPowerSupplyProduct, so an unsupported bus type fails on the cast rather
            // than with an ArgumentException.
            if (ps.BusType == BusType.Tp1PowerSupply)
            {
                Tp1PowerSupplyProduct extension = (Tp1PowerSupplyProduct)ps.Product.Extension;
                return extension.AuxPower;
            }
            else
            {
                AuxiliaryPowerSupplyProduct extension = (AuxiliaryPowerSupplyProduct)ps.Product.Extension;
                return extension.Power;
            }
        }

        /// <summary>
        /// Retrieve the power offered by this power supply product.
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static double GetPower(CatalogProduct ps)
        {
            if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The product must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps"); ;
            if (ps.BusType == BusType.Tp1PowerSupply)
            {
                Tp1PowerSupplyProduct extension = (Tp1PowerSupplyProduct)ps.Extension;
                return extension.AuxPower;
            }
            {
                AuxiliaryPowerSupplyProduct extension = (AuxiliaryPowerSupplyProduct)ps.Extension;
                return extension.Power;
            }
        }



        /// <summary>
        /// Retrieve the type of power offered by this power supply product.
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static AuxiliaryPowerSupplyType GetType(BusDevice ps)
        {
            // TP1 supplies always offer 24 VDC auxiliary power; only auxiliary supplies carry
            // their own type.
            if(ps.BusType == BusType.Tp1PowerSupply)
            {
                return AuxiliaryPowerSupplyType._24VDC;
            }
            else
            {
                AuxiliaryPowerSupplyProduct extension = (AuxiliaryPowerSupplyProduct)ps.Product.Extension;
                return extension.Type;
            }
        }

        /// <summary>
        /// Retrieve the type of power offered by this power supply product.
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static AuxiliaryPowerSupplyType GetType(CatalogProduct ps)
        {
            if (ps.BusType != BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The product must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps"); ;

            if (ps.BusType == BusType.Tp1PowerSupply)
            {
                return AuxiliaryPowerSupplyType._24VDC;
            }
            else
            {
                AuxiliaryPowerSupplyProduct extension = (AuxiliaryPowerSupplyProduct)ps.Extension;
                return extension.Type;
            }
        }


        /// <summary>
        /// Return total power consumption of all associated devices.
        /// </summary>
        /// <param name="ps"></param>
        /// <returns></returns>
        public static double GetConsumedPower(BusDevice ps)
        {
            if(ps.BusType!=BusType.AuxiliaryPowerSupply && ps.BusType != BusType.Tp1PowerSupply)
                throw new ArgumentException("The device must be of type AuxiliaryPowerSupply or Tp1PowerSupply", "ps"); ;


            double tot = 0.0;
            // Sums the auxiliary consumption of every device whose BDEV_AUXPOWERSUPPLY points at
            // this supply. For example, devices using 0.5 and 1.25 give 1.75; with no attached
            // devices the result is 0.0.
            using (ForwardRecordset rs = DB.Db.Forward(
                "select * from BUS_DEVICE where BDEV_AUXPOWERSUPPLY = " + ps.Id, 
                false))
            {
                while (!rs.EOF)
                {
                    var dev = new BusDevice();
                    dev.Load(rs);
                    tot += dev.GetAuxiliaryConsumption();
                    rs.MoveNext();
                }
            }
            return tot;
        }


        /// <summary>
        /// Retrieve the auxiliary consumption attribute for this device.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns>0.0 if there is no auxiliary consumption or not required</returns>
        public static double GetAuxiliaryConsumption(this BusDevice dev)
        {
            // A missing attribute means no auxiliary consumption. A value present but not numeric
            // makes Double.Parse throw, and parsing uses the invariant culture.
            string str = GetAttributeValue(dev, "consumption-aux");
            if (str == null)
                return 0.0;
            else
                return Double.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Retrieve the required auxiliary power supply type for this device.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns>The default type if not specified</returns>
        public static AuxiliaryPowerSupplyType GetRequiredAuxiliaryPowerSupplyType(this BusDevice dev)
        {
            string str = GetAttributeValue(dev, "consumption-aux-type");
            // Blank or missing values fall back to the enum default; otherwise the text must be an
            // integer matching an enum value.
            if (!string.IsNullOrWhiteSpace(str))
                return (AuxiliaryPowerSupplyType)int.Parse(str);
            return default(AuxiliaryPowerSupplyType);
        }

        /// <summary>
        /// Check the installation for unused power supplies.
        /// </summary>
        /// <param name="inst"></param>
        /// <returns></returns>
        public static IReadOnlyCollection<BusDevice> CheckUnusedPowerSupplies(Installation inst)
        {
            List<BusDevice> res = new List<BusDevice>();
            // Only auxiliary supplies are checked here, not TP1 supplies. A supply counts as
            // unused when nothing attached to it consumes power, including when its devices
            // declare zero consumption.
            foreach (var ps in inst.GetBusDevices(BusType.AuxiliaryPowerSupply))
                if (GetConsumedPower(ps) == 0.0)
                    res.Add(ps);
            return res;
        }

        /// <summary>
        /// Check the installation for devices requiring PS.
        /// </summary>
        /// <param name="inst"></param>
        /// <returns></returns>
        public static IReadOnlyCollection<BusDevice> CheckMissingPowerSupplies(Installation inst)
        {
            var res = new List<BusDevice>();
            // Lists devices that declare auxiliary consumption but have no supply assigned;
            // devices with zero or missing consumption are never reported.
            foreach (var dev in inst.GetDevices(DeviceType.Bus))
                if (GetAuxiliaryConsumption(dev) > 0.0 && dev.AuxiliaryPowerSupply == null)
                    res.Add(dev);
            return res;
        }

        /// <summary>
        /// Check the installation power supplies.
        /// </summary>
        /// <param name="inst"></param>
        /// <returns></returns>
        public static IEnumerable<Tuple<int,int,double,double>> CheckConsumedPowers(Installation inst)
        {
            // Result set contains
            // item 1: compatibility code
            //          1: no correct power supply found
            //          2: the supply is (or may be) in excess
            // item 2: device id
            // item 3: required power
            // item 4: power supplied

            List<Tuple<int, int, double, double>> res = new List<Tuple<int, int, double, double>>();
            // Candidate replacements come from the non-deprecated catalog only, and only from
            // auxiliary supply products.
            var auxiliarySupplies = new List<AuxiliaryPowerSupplyProduct>();
            foreach(var cp in LibraryManager.CatalogWithoutDeprecated)
                if(cp.BusType == BusType.AuxiliaryPowerSupply)
                    auxiliarySupplies.Add((AuxiliaryPowerSupplyProduct)cp.Extension);


            foreach (var ps in inst.GetBusDevices(BusType.AuxiliaryPowerSupply))
            {
                double tot = GetConsumedPower(ps);
                if (tot>0)
                {
                    double power = GetPower(ps);
                    // Code 1 is for an overloaded supply: consumption exceeds offered power, so
                    // item 4 holds the supply's own power.
                    if(tot>power)
                        res.Add(new Tuple<int, int, double, double>(1, ps.Id, tot, power));
                    else
                    {
                        // Looks for the smallest catalog supply of the same type that is still
                        // above the consumption and below the current supply's power. For example,
                        // with a consumption of 2.0, a current supply of 10.0 and same-type
                        // candidates of 1.0, 4.0 and 6.0, the result is 4.0. A value of 0.0 means
                        // no smaller candidate was found.
                        double mn = 0.0;
                        foreach (var sp in auxiliarySupplies)
                            if (sp.Type == GetType(ps))
                                if (sp.Power > tot && sp.Power < power)
                                {
                                    if (mn == 0.0)
                                        mn = sp.Power;
                                    else
                                        if (sp.Power < mn)
                                    mn = sp.Power;
                                }
                        // Code 2 is for an oversized supply, and item 4 holds the suggested
                        // smaller power rather than the current one.
                        if (mn > 0.0)
                            res.Add(new Tuple<int, int, double, double>(2, ps.Id, tot, mn));
                    }
                }
            }

            // TP1 supplies are only checked for overload; no smaller replacement is suggested for
            // them.
            foreach (var ps in inst.GetBusDevices(BusType.Tp1PowerSupply))
            {
                double tot = GetConsumedPower(ps);
                if (tot > 0)
                {
                    double power = GetPower(ps);
                    if (tot > power)
                        res.Add(new Tuple<int, int, double, double>(1, ps.Id, tot, power));
                }
            }
            return res;
        }



        /// <summary>
        /// Get a device attribute value. Returns null if does not exist.
        /// </summary>
        /// <param name="dev">The device.</param>
        /// <param name="attrId">The attribute id like "bus-consumption".</param>
        /// <returns></returns>
        static string GetAttributeValue(BusDevice dev, string attrId)
        {
            // The second argument asks for the attribute as active only, and a missing attribute
            // gives null rather than an exception.
            var attr = dev.GetAttribute(attrId, true);
            return attr?.Value;
        }
    }
}
