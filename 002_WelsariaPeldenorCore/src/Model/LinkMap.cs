/*
 * Holds the position, color and visibility of one link on one domain's map, read from LINK_MAP on
 * first use. Each getter calls GetInfo while its value is unset, and GetInfo fills all values from
 * one query for the current link and domain. Setting a different link or domain resets the values,
 * so the next read queries again. Link and Domain must both be set before any getter is used;
 * Link.Map and Link.GetMap do this.
 */
using Microsoft.Win32;
using Welsaria.Peldenor.Core;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Welsaria.Peldenor.Core.Model
{
    public class LinkMap
    {
        private Link m_link;
        private Domain m_domain;
        /// <summary>
        /// A null field means "not read yet" and is what triggers GetInfo.
        /// </summary>
        private bool? m_isValid;
        private bool? m_isVisible;
        private double? m_y;
        private double? m_x;
        private int? m_color;

        #region Properties
        internal Link Link
        {
            set
            {
                // The values are reset only when a previous link existed and has a different Id,
                // as compared by Link.Equals.
                if ((m_link != null) && (m_link.Equals(value) == false))
                {
                    Reset();
                }
                m_link = value;
            }
        }
        internal Domain Domain
        {
            set
            {
                // Domains are compared by Id. Reading value.Id requires a non-null value once a
                // domain has been set.
                if ((m_domain != null) && (m_domain.Id != value.Id))
                {
                    Reset();
                }
                m_domain = value;
            }
        }
        public bool IsValid
        {
            get 
            {
                if (m_isValid == null)
                {
                    GetInfo();
                }
                // GetInfo always assigns m_isValid: false when there is no link, no domain or no
                // row, and true when the row is found.
                return (bool)m_isValid;
            } 
        }
        public bool IsVisible
        {
            get 
            {
                if (m_isVisible == null)
                {
                    GetInfo();
                }
                // When there is no LINK_MAP row, the link counts as visible only if it is Normal
                // and belongs to this domain. For example, a Normal link with DomainId 3 viewed in
                // domain 3 is visible, but the same link in domain 4 is not.
                return m_isVisible ?? ((m_link.LinkType == LinkType.Normal) && (m_link.DomainId == m_domain.Id));
            }
            internal set
            {
                m_isVisible = value;
            }
        }
        public double Y
        {
            get 
            {
                if (m_y == null)
                {
                    GetInfo();
                }
                // Gives 0 when no row exists. m_y then stays null, so each later read runs the
                // query again.
                return m_y.GetValueOrDefault();
            }
            internal set
            {
                m_y = value;
            }
        }
        public double X
        {
            get 
            {
                if (m_x == null)
                {
                    GetInfo();
                }
                return m_x.GetValueOrDefault();
            }
            internal set
            {
                m_x = value;
            }
        }
        public int Color
        {
            get 
            {
                if (m_color == null)
                {
                    GetInfo();
                }
                return m_color.GetValueOrDefault();
            }
            internal set
            {
                m_color = value;
            }
        }
        /// <summary>
        /// Set to true only after a LINK_MAP row has been read.
        /// </summary>
        internal bool IsLoaded
        {
            get;
            private set;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="LinkMap" /> class.
        /// </summary>
        public LinkMap()
        {
            Reset();
        }
        #endregion

        #region Class implementation
        private void GetInfo()
        {
            // Set before the query so that IsValid has a value even when the lookup is skipped or
            // finds nothing.
            m_isValid = false;
            if ((m_link != null) && (m_domain != null))
            {
                Debugger.NotifyOfCrossThreadDependency();
                using (ForwardRecordset rs = DB.Db.Forward("select MAP_LEFT, MAP_TOP, MAP_COLOR, MAP_VISIBLE from LINK_MAP where LINK_ID = " + m_link.Id + " and DOM_ID = " + m_domain.Id, false))
                {
                    if (!rs.EOF)
                    {
                        Y = rs.Double("MAP_TOP", 0d);
                        X = rs.Double("MAP_LEFT", 0d);
                        Color = rs.Int("MAP_COLOR", 0);
                        // A NULL MAP_VISIBLE reads as false, which then overrides the fallback
                        // rule in IsVisible.
                        IsVisible = rs.Bool("MAP_VISIBLE", false);
                        m_isValid = true;
                        IsLoaded = true;
                    }
                }
            }
        }
        internal void Reset()
        {
            m_y = null;
            m_x = null;
            m_color = null;
            m_isVisible = null;
            m_isValid = null;
            // Clears every cached value, so the next read of any property queries LINK_MAP again.
            IsLoaded = false;
        }

        #endregion
    }
}
