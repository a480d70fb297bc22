using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Helper class that contains methods used to create/edit / delete line.
    /// This class uses class from Model to deal with objects from database.
    /// </summary>
    public static class LineDesigner
    {
        
        public static bool IsMainLine(this Line line)
        {
            return IsMainLine(line.Address);
        }

        public static int GetArea(this Line line)
        {
            // The area is the high nibble of the address, e.g. 0x23 (35) gives area 2.
            return (line.Address >> 4) & 0x0F;
        }

        public static int GetAddressInArea(this Line line)
        {
            // The line within the area is the low nibble, e.g. 0x23 (35) gives 3.
            return (line.Address) & 0x0F;
        }

        private static bool IsMainLine(int address)
        {
            // A low nibble of zero marks a main line, e.g. 0x10, 0x20.
            return (address & 0x0F) == 0;
        }

        /// <summary>
        /// Sets the address of the line. The address must be between 17 and 255 and not a multiple of 16.
        /// </summary>
        public static void SetAddress(this Line l, int address)
        {
            // Nothing is saved and no device state is touched when the address is unchanged.
            if (l.Address != address)
            {
                Model.DB.Db.BeginTrans();
                try
                {
                    l.Address = address;
                    l.Save();

                    // Every SMode device placed on this line is reset to Unconfigured, with its
                    // children, because its configuration was built against the old address.
                    foreach (BusDevice bd in l.Installation.GetBusDevices(BusType.SMode))
                    {
                        SModeDevice d = bd.PhysicalDevice as SModeDevice;
                        if (d.LineId == l.Id)
                        {
                            BusDeviceDesigner.SetBusState(bd, BusDeviceBusState.Unconfigured, true);
                        }
                    }
                    Model.DB.Db.CommitTrans();
                }
                catch (Exception e)
                {
                    // The address change and the device resets are undone together, so the line is
                    // never saved with stale device states.
                    Model.DB.Db.RollbackTrans();
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets the address of the line. The address must be between 17 and 255 and not a multiple of 16.
        /// Format is in the form area.address
        /// </summary>
        public static void SetAddress(this Line l, string address)
        {
            SetAddress(l, StringToAddress(address));
        }

        /// <summary>
        /// Converts an integer address to string form
        /// </summary>
        public static string AddressToString(int address)
        {
            // Inverse of StringToAddress, e.g. 35 gives "2.3".
            return ((address >> 4) & 0x0F) + "." + (address & 0x0F);
        }

        /// <summary>
        /// Converts an string address to integer form
        /// </summary>
        public static int StringToAddress(string address)
        {
            try
            {
                // Any parse failure, including null input, ends in the FormatException below;
                // parts are not range-checked, so "1.20" gives 36.
                int[] addr = address.Split('.').Select(s => int.Parse(s)).ToArray();
                if (addr.Length == 2)
                {
                    // "2.3" gives (2 << 4) + 3 = 35.
                    return (addr[0] << 4) + addr[1];
                }
                else
                {
                    throw new FormatException("Invalid line address format: " + address);
                }
            }
            catch (Exception e)
            {
                throw new FormatException("Invalid line address format: " + address);
            }
        }

        /// <summary>
        /// Gets the smallest area/line free
        /// </summary>
        /// <returns>Returns -1 if no address is free</returns>
        public static int GetFreeAddress()
        {
            int res = -1;
            using (var rec = Model.DB.Db.Forward("select LINE_ADDRESS from LINE order by LINE_ADDRESS"))
            {
                // Walks candidate addresses from 0x11 upward alongside the sorted stored
                // addresses; the first candidate not matched by the current record is free.
                for (int i = 0x11; i <= 0xFF; i++)
                {
                    if (IsMainLine(i))
                    {
                        // Main-line addresses are never handed out, so the record cursor is not
                        // advanced for them.
                        continue;
                    }
                    if (!rec.EOF)
                    {
                        if (i == rec.Int("LINE_ADDRESS"))
                        {
                            rec.MoveNext();
                            continue;
                        }
                        else
                        {
                            res = i;
                            break;
                        }
                    }
                    else
                    {
                        // Once the records run out, the current candidate is free; i stays within
                        // 0xFF here, so -1 comes only from finishing the loop.
                        res = i > 0xFF ? -1 : i;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Gets the first free segment in the first available line according to the population restrictions.
        /// </summary>
        /// <param name="inst"></param>
        /// <returns>
        /// Returns null if no segment is free.
        /// The Item1 of the Tuple is the line which will contain the smart device, and the Item2 is the segment.
        /// </returns>
        public static Tuple<Line, int> GetFreeSegment(Installation inst)
        {
            var lines = inst.GetLines();
            if (lines.Count == 0)
            {
                return null;
            }
            // The enumerator is fresh, so Current is not valid and FindFreeSegment starts from the
            // first line.
            return FindFreeSegment(lines.GetEnumerator(), 1);
        }

        /// <summary>
        /// Scans segments 1 to 4 of each line in turn for one that can take one more device;
        /// returns null when every segment of the remaining lines is full.
        /// </summary>
        internal static Tuple<Line, int> FindFreeSegment(IEnumerator<Line> lines, int startSegment)
        {
            if (startSegment > 4)
            {
                throw new ArgumentException("The segment is greater than 4");
            }
            Line line;
            // Try to select the current line
            try
            {
                line = lines.Current;
                if (line == null)
                {
                    throw new NullReferenceException();
                }
            }
            catch (Exception e)
            {
                // select the first value otherwise
                lines.Reset();
                if (!lines.MoveNext())
                {
                    // Empty sequence cannot be searched.
                    throw new ArgumentException("The lines are empty");
                }
                line = lines.Current;
            }

            int curSegment = startSegment;
            while (CheckSegmentPopulation(line, curSegment, 1) != null)
            {
                // Segment 4 is the last of a line, so the scan moves on to segment 1 of the next
                // line.
                if (curSegment == 4)
                {
                    if (lines.MoveNext())
                    {
                        line = lines.Current;
                    }
                    else
                    {
                        // We reached the end of the enumerator
                        return null;
                    }
                    curSegment = 1;
                }
                else
                {
                    curSegment++;
                }
            }

            return new Tuple<Line, int>(line, curSegment);
        }

        public static double GetSegmentConsumption(this Line l, int segment)
        {
            double res = 0;
            foreach (BusDevice busDev in l.GetDevices(segment, BusType.SMode))
            {
                SModeDevice physDev = busDev.PhysicalDevice as SModeDevice;
                // Only devices whose own segment matches are summed, whatever GetDevices returns.
                if (segment == physDev.Segment)
                {
                    res += BusDeviceDesigner.GetConsumption(busDev);
                }
            }
            return res;
        }

        public static double GetSegmentPower(this Line l, int segment)
        {
            double res = 0;
            foreach (BusDevice busDev in l.GetDevices(segment, BusType.Tp1PowerSupply))
            {
                Tp1PowerSupplyDevice physDev = busDev.PhysicalDevice as Tp1PowerSupplyDevice;
                if (segment == physDev.Segment)
                {
                    res += Tp1PowerSupplyDeviceDesigner.GetPower(busDev);
                }
            }
            return res;
        }

        public static bool CanAddDevices(this Line l, int numberOfAdditionalDevices = 0)
        {
            // Segment 0 is passed to count all SMode devices of the line, capped at 254.
            return l.GetDevices(0, BusType.SMode).Count + numberOfAdditionalDevices <= 254;
        }

        public static Tuple<int, int> CheckSegmentPopulation(this Line l, int segment, int numberOfAdditionalDevices = 0)
        {
            var devs = l.GetDevices(segment, BusType.SMode);
            // A segment holds at most 64 SMode devices; the result gives the count that would be
            // reached and the limit, or null if it fits.
            if (devs.Count + numberOfAdditionalDevices > 64)
            {
                return new Tuple<int, int>(devs.Count + numberOfAdditionalDevices, 64);
            }
            return null;
        }

        public static Tuple<double, double> CheckSegmentConsumption(this Line l, int segment, double consumptionOfAdditionalDevices = 0, double powerOfAdditionalDevices = 0)
        {
            var s = consumptionOfAdditionalDevices + l.GetSegmentConsumption(segment);
            var p = powerOfAdditionalDevices + l.GetSegmentPower(segment);
            // Returns (consumption, power) when consumption would exceed supplied power, otherwise
            // null.
            if (s > p)
            {
                return new Tuple<double, double>(s, p);
            }
            return null;
        }

        public static string GetName(this Line line)
        {
            // Falls back to the "area.line" form when no name is set.
            return string.IsNullOrWhiteSpace(line.Name) ? LineDesigner.AddressToString(line.Address) : line.Name;
        }
    }
}
