using Welsaria.Peldenor.Core.Model;
using System;

namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    /// <summary>
    /// A group address available inside a controller
    /// </summary>
    public class ControllerGroupAddress : IComparable<ControllerGroupAddress>
    {
        /// <summary>
        /// Get the group address abstraction
        /// </summary>
        public GroupAddress GroupAddress { get; }

        /// <summary>
        /// Get the data type
        /// </summary>
        public KnxDataType DataType { get; }

        /// <summary>
        /// Get the controller unit name
        /// </summary>
        public string Unit { get; }

        internal ControllerGroupAddress(GroupAddress ga, KnxDataType dataType, string unit)
        {
            GroupAddress = ga;
            DataType = dataType;
            Unit = unit;
        }

        public override bool Equals(object obj)
        {
            ControllerGroupAddress controllerGroupAddress = obj as ControllerGroupAddress;
            if (controllerGroupAddress != null)
            {
                // Equality uses the address and data type only and ignores the unit, matching
                // GetHashCode.
                return controllerGroupAddress.GroupAddress.Address == GroupAddress.Address && controllerGroupAddress.DataType == DataType;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (GroupAddress.Address, DataType).GetHashCode();
        }

        /// <summary>
        /// Orders by address only, so entries that differ only in data type compare as equal even
        /// though Equals returns false.
        /// </summary>
        public int CompareTo(ControllerGroupAddress other)
        {
            return GroupAddress.Address - other.GroupAddress.Address;
        }
    }
}
