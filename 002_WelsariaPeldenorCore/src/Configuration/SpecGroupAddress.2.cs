namespace Welsaria.Peldenor.Core.Configuration {
    class SpecGroupAddress {
        private int m_linkId = 0;

        public int FuncId { get; set; }

        public string DpId { get; set; }

        public int Value { get; set; }

        public bool IsUsed { get; set; }

        public bool LinkExists { get; set; }

        public bool IsRemovable { get; set; }

        public bool IsForced { get; set; }

        /// <summary>
        /// Pokud je tr?eba zm?nit link na dan?m j  adr..., zde je nov?jen  link, p?id?anim link? se star?hodnota ukl? do OldLinkId
        /// </summary>
        public int LinkId {
            // On the first assignment (m_linkId below 1), OldLinkId becomes the new value. Later
            // assignments keep the previous one. Example: set 4, then 7 gives LinkId 7 and
            // OldLinkId 4.
            get {
                return m_linkId;
            }
            set {
                if (m_linkId < 1)
                    OldLinkId = value;
                else
                    OldLinkId = m_linkId;
                m_linkId = value;
            }
        }

        public int OldLinkId { get; private set; }
    }
}
