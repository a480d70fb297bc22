using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Lazily reads a device's position on a domain plan from DEVICE_MAP and caches it until the
	/// device or domain changes.
	/// </summary>
	public class DeviceMap
	{
		#region fields
		/// <summary>
		///  Device using this DeviceMap.
		/// </summary>
		private AbstractDevice m_device;

		/// <summary>
		///  Domain where the device using this DeviceMap is localized.
		/// </summary>
		private Domain m_domain;

		/// <summary>
		/// Null means not read yet. After GetInfo it is never null, so IsValid can call .Value
		/// safely.
		/// </summary>
		private Nullable<Boolean> m_isValid;
        private Nullable<double> m_y;
        private Nullable<double> m_x;
		#endregion

		#region properties
        /// <summary>
		/// Using device.
		/// </summary>
		internal AbstractDevice Device
		{
			// Assigning a different device drops the cached coordinates. The first assignment, or
			// the same device again, keeps them.
			set
			{
				if (m_device != null)
					if (!m_device.Equals(value))
						Reset();
				m_device = value;
			}
		}

        /// <summary>
        /// Domain where the device is localized.
        /// </summary>
        internal Domain Domain
        {
            set
            {
                // When a domain is already set, value is dereferenced, so value must not be null
                // here. Only an Id change triggers Reset.
                if (m_domain != null)
                {
                    if (m_domain.Id != value.Id)
                        Reset();
                }
                m_domain = value;
            }
        }

        /// <summary>
        /// Says if this map is valid for the device using it (IE no coords)
        /// </summary>
        public bool IsValid
        {
            get
            {
                // GetInfo always assigns m_isValid, so the .Value below cannot throw.
                if (!m_isValid.HasValue)
                    GetInfo();
                return m_isValid.Value;
            }
        }

        /// <summary>
        /// Y coordinate of this map. 
        /// Y must be reset with the device using this DeviceMap.
        /// <seealso cref="Device"/>
        /// </summary>
        public double Y
        {
            get
            {
                // If no DEVICE_MAP row exists, m_y stays null, 0 is returned, and every later read
                // queries the database again.
                if (!m_y.HasValue)
                    GetInfo();
                return m_y.GetValueOrDefault();
            }
            internal set
            {
                m_y = value;
            }
        }

        /// <summary>
        /// X coordinate of this map.
        /// X must be reset with the device using this DeviceMap.
        /// <see cref="Device"/>
        /// </summary>
        public double X
        {
            get
            {
                if (!m_x.HasValue)
                    GetInfo();
                return m_x.GetValueOrDefault();
            }
            internal set
            {
                m_x = value;
            }
        }

        /// <summary>
        /// Says if this DeviceMap is loaded.
        /// </summary>
        internal Boolean IsLoaded { get; private set; }
        #endregion

        #region constructeur
        /// <summary>
		/// DeviceMap Constructor.
		/// </summary>
		public DeviceMap()
        {
            Reset();
		}
        #endregion

        /// <summary>
        /// Fill X and Y in data base for this device map in this domain.
        /// </summary>
        private void GetInfo()
        {
            // Set before the query so a missing device, domain or row leaves the map marked
            // invalid rather than unread.
            m_isValid = false;
            if (m_device != null && m_domain != null)
            {
                string querry = "select MAP_LEFT, MAP_TOP from DEVICE_MAP where DEV_ID = ";
                querry += m_device.Id + " and DEV_TYPE = " + (int)m_device.DeviceType;
                querry += " and DOM_ID = " + m_domain.Id;
                using (ForwardRecordset rs = DB.Db.Forward(querry, true))
                {
                    // Only the first matching row is used.
                    if (!rs.EOF)
                    {
                        this.Y = rs.Double("MAP_TOP");
                        this.X = rs.Double("MAP_LEFT");
                        m_isValid = true;
                        IsLoaded = true;
                    }
                }
            }
        }
        /// <summary>
        ///  Resets the state of this DeviceMap. Not the Device!
        /// </summary>
        internal void Reset()
        {
            // m_device and m_domain are kept, so the next read re-queries for the same pair.
            m_y = null;
            m_x = null;
            m_isValid = null;
            IsLoaded = false;
        }
    }
}
