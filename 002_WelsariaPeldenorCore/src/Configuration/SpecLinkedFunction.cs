/*
 * Describes one function's place on a link, with a specific subunit, and builds its candidate
 * datapoints on demand.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration
{
    internal class SpecLinkedFunction
    {
        private List<CandidateDatapoint> m_datapoints;
        public SpecFunction Func { get; set; }
        public string SubunitId { get; set; }
        public int LinkId { get; set; }

        public List<CandidateDatapoint> Datapoints
        {
            get
            {
                // The list is built once, on first read, from the function's datapoints for
                // SubunitId, each tagged with this function and LinkId. Func must be set before
                // that read, and later changes do not rebuild the list.
                if (m_datapoints == null)
                {
                    m_datapoints = Func.Func.GetDatapoints(SubunitId).Select((Datapoint def) =>
                    {
                        return new CandidateDatapoint { Datapoint = def, Function = this.Func.Func, LinkId = this.LinkId };
                    }).ToList();
                }

                return m_datapoints;
            }
        }
    }
}
