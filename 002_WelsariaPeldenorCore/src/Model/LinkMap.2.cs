namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Map of the link in the domain
    /// </summary>
    public class LinkMap
    {
        /// <summary>
        /// The link
        /// </summary>
        private Link m_link;

        /// <summary>
        /// The domain
        /// </summary>
        private Domain m_domain;

        /// <summary>
        /// Boolean true when this map is valid
        /// </summary>
        private bool? m_isValid;

        /// <summary>
        /// Boolean true when this map is visible on the domain
        /// </summary>
        private bool? m_isVisible;

        /// <summary>
        /// The top of this link on the domain
        /// </summary>
        private double? m_y;

        /// <summary>
        /// The left of this link on the domain
        /// </summary>
        private double? m_x;

        /// <summary>
        /// The color
        /// </summary>
        private int? m_color;

        /// <summary>
        /// Gets or sets the link.
        /// </summary>
        /// <value>The link.</value>
        internal Link Link
        {
            set
            {
                // A different link clears loaded values so they are reread for the new link;
                // setting the same link keeps them.
                if (this.m_link != null && !this.m_link.Equals(value))
                {
                    this.Reset();
                }

                this.m_link = value;
            }
        }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        internal Domain Domain
        {
            set
            {
                // value.Id is read, so setting a null domain throws once a domain has been set.
                if (this.m_domain != null && this.m_domain.Id != value.Id)
                {
                    this.Reset();
                }

                this.m_domain = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            get
            {
                if (!m_isValid.HasValue)
                {
                    GetInfo();
                }

                // GetInfo always sets m_isValid, so Value never throws here.
                return m_isValid.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is visible.
        /// </summary>
        /// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
        public bool IsVisible
        {
            get
            {
                if (!m_isVisible.HasValue)
                {
                    GetInfo();
                }

                // With no LINK_MAP row the map counts as visible only for a Normal link whose own
                // domain is this one; this needs both link and domain to be set.
                return m_isVisible ?? (this.m_link.LinkType == LinkType.Normal && this.m_link.DomainId == this.m_domain.Id);
            }

            internal set
            {
                m_isVisible = value;
            }
        }

        /// <summary>
        /// Gets the Y.
        /// </summary>
        /// <value>The Y.</value>
        public double Y
        {
            get
            {
                if (!m_y.HasValue)
                {
                    GetInfo();
                }

                // With no LINK_MAP row the position and color read as 0, and every read queries
                // the database again.
                return m_y.GetValueOrDefault();
            }

            internal set
            {
                m_y = value;
            }
        }

        /// <summary>
        /// Gets the X.
        /// </summary>
        /// <value>The X.</value>
        public double X
        {
            get
            {
                if (!m_x.HasValue)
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

        /// <summary>
        /// Gets the color.
        /// </summary>
        /// <value>The color.</value>
        public int Color
        {
            get
            {
                if (!m_color.HasValue)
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
        /// Gets a value indicating whether this instance is loaded.
        /// </summary>
        /// <value><c>true</c> if this instance is loaded; otherwise, <c>false</c>.</value>
        internal bool IsLoaded { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkMap"/> class.
        /// </summary>
        public LinkMap()
        {
            // All values start unloaded, so the first read of any of them queries the database.
            this.Reset();
        }

        /// <summary>
        /// Gets the info.
        /// </summary>
        private void GetInfo()
        {
            // Determine si la map est valide
            m_isValid = false;

            // Without both link and domain the map stays invalid and nothing is loaded.
            if (m_link != null && m_domain != null)
            {
                using (var rs = DB.Db.Forward("select MAP_LEFT, MAP_TOP, MAP_COLOR, MAP_VISIBLE from LINK_MAP where LINK_ID = " + this.m_link.Id + " and DOM_ID = " + this.m_domain.Id))
                {
                    if (!rs.EOF)
                    {
                        this.Y = rs.Double("MAP_TOP");
                        this.X = rs.Double("MAP_LEFT");
                        this.Color = rs.Int("MAP_COLOR");
                        // Values are set through the setters, so a row found here fills every
                        // cached field at once.
                        this.IsVisible = rs.Bool("MAP_VISIBLE");

                        this.m_isValid = true;
                        this.IsLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the info.
        /// </summary>
        internal void Reset()
        {
            // Clearing every field makes the next read reload from the database.
            m_y = null;
            m_x = null;
            m_color = null;
            m_isVisible = null;
            m_isValid = null;
            this.IsLoaded = false;
        }
    }
}
