/*
 * Records one group address in a specification: its function and datapoint ids, value, status
 * flags and the link it belongs to.
 */
namespace Welsaria.Peldenor.Core.Configuration
{
    internal class SpecGroupAddress
    {
        private int m_linkId;

        public int FuncId { get; set; }
        public string DpId { get; set; }

        public int Value { get; set; }

        public bool IsUsed { get; set; }
        public bool LinkExists { get; set; }
        public bool IsRemovable { get; set; }

        public bool IsForced { get; set; }

        public int LinkId { 
            get => m_linkId; 
            // If no link is set yet (below 1), OldLinkId also takes the new value. Otherwise it
            // keeps the previous link id.
            set {  
                if (m_linkId < 1)
                {
                    OldLinkId = value; 
                }
                else
                {
                    OldLinkId = m_linkId;
                }

                m_linkId = value;
            }
        }
        public int OldLinkId { get; private set; }

    }
}
