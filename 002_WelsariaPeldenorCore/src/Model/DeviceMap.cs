using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Informations de placement sur le nav
    /// </summary>
    public class DeviceMap
    {
        #region Variable
        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        private AbstractDevice m_device;

        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        private Domain m_domain;

        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        private Boolean? m_isValid;

        /// <summary>
        /// Ne pas utiliser : Imposition de la position sur le nav
        /// </summary>
        private double? m_y;

        /// <summary>
        /// Ne pas utiliser : Imposition de la position sur le nav
        /// </summary>
        private double? m_x;
        #endregion

        #region Property ORM
        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        internal AbstractDevice Device
        {
            set
            {
                // The first assignment never resets. Switching to a device that is not Equal to
                // the current one clears the loaded position, so it is read again for the new
                // device.
                if ((m_device != null) && (!m_device.Equals(value)))
                    Reset();

                m_device = value;
            }
        }

        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        internal Domain Domain
        {
            set
            {
                // Domains are compared by Id, so value must not be null once a domain is set.
                if ((m_domain != null) && (m_domain.Id != value.Id))
                    Reset();

                m_domain = value;
            }
        }
        #endregion

        #region Property
        /// <summary>Ne pas utiliser : Propriété utilisé par l'ORM</summary>
        public Boolean IsValid
        {
            get
            {
                // GetInfo sets the flag to false before querying. A map without a device, a domain
                // or a row therefore stays invalid and is not queried again through IsValid.
                if (m_isValid == null)
                    GetInfo();
                if (m_isValid == null)
                    return false;
                return (Boolean)m_isValid;
            }
        }

        /// <summary>
        /// TopPosition sur le nav
        /// </summary>
        public double Y
        {
            get
            {
                // When no DEVICE_MAP row exists, Y stays null, so each read queries again and
                // returns 0.
                if (m_y == null)
                    GetInfo();

                return m_y.GetValueOrDefault();
            }
            internal set { m_y = value; }
        }

        /// <summary>
        /// LeftPositionli sur le nav
        /// </summary>
        public double X
        {
            get
            {
                if (m_x == null)
                    GetInfo();

                return m_x.GetValueOrDefault();
            }
            internal set { m_x = value; }
        }

        /// <summary>
        /// Indique si les informations ont été chargées.
        /// </summary>
        internal bool IsLoaded { get; private set; }
        #endregion

        /// <summary>
        /// Constructeur
        /// </summary>
        public DeviceMap()
        {
            Reset();
        }

        private void GetInfo()
        {
            m_isValid = false;

            if (m_device != null && m_domain != null)
            {
                // Tells an attached debugger that evaluating this getter may depend on other
                // threads, since it runs a database query.
                System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                // The lookup needs the device ID, the device type and the domain. Only the first
                // row is read.
                using (ForwardRecordset rs = DB.Db.Forward("select MAP_LEFT, MAP_TOP from DEVICE_MAP where DEV_ID = " + m_device.Id + " and DEV_TYPE = " + (int)m_device.DeviceType + " and DOM_ID = " + m_domain.Id, true))
                {
                    if (!rs.EOF)
                    {
                        Y = rs.Double("MAP_TOP");
                        X = rs.Double("MAP_LEFT");
                        m_isValid = true;
                        // IsLoaded is set only when a row was found. Values set through X or Y do
                        // not set it.
                        IsLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the position and validity, so the next read of X, Y or IsValid queries again.
        /// </summary>
        internal void Reset()
        {
            m_y = null;
            m_x = null;
            m_isValid = null;
            IsLoaded = false;
        }
    }
}
