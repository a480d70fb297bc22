using System.Collections.Generic;
// ReSharper disable CheckNamespace
// ReSharper disable UnusedMember.Global

namespace Welsaria.Peldenor.Core.Configuration.Zigbee // ReSharper restore CheckNamespace
{
    /// <summary>
    ///     Represents a zigbee end point for configuration
    /// </summary>
    public class ZigbeeConfigurableEndPoint
    {
        #region Constructors

        public ZigbeeConfigurableEndPoint(int id)
        {
            Id = id;
        }

        #endregion
        #region Properties

        public int Id { get; }

        /// <summary>
        /// Exposes the backing list itself rather than a copy, so readers see entries added later.
        /// </summary>
        public IReadOnlyCollection<ZigbeeConfigurableParameter> Parameters => _parameters;

        #endregion

        #region Private fields

        private readonly List<ZigbeeConfigurableParameter> _parameters = [];

        #endregion

        #region Internal methods

        internal void AddParameter(string id, int value)
        {
            // Duplicate ids are not checked; entries keep the order in which they were added.
            // The parameter belongs to this end point.
            _parameters.Add(new ZigbeeConfigurableParameter(id, value) { EndPoint = Id });
        }

        #endregion
    }
}
