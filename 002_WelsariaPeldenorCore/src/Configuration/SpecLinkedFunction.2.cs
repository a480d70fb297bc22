using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration {
    class SpecLinkedFunction {
        private List<CandidateDatapoint> m_datapoints;

        public SpecFunction Func { get; set; }
        public string SubunitId { get; set; }

        public int LinkId { get; set; }

        /// <summary>
        /// Built once, on first read. Func, SubunitId and LinkId must be set before that, because
        /// later changes are not reflected in the cached list.
        /// </summary>
        public List<CandidateDatapoint> Datapoints {
            get {
                if (m_datapoints == null) {
                    // Every candidate carries the function and LinkId as they stood at build time.
                    m_datapoints = Func.Func.GetDatapoints(SubunitId).Select((def) => {
                        CandidateDatapoint dp = new CandidateDatapoint();
                        dp.Datapoint = def;
                        dp.Function = Func.Func;
                        dp.LinkId = LinkId;
                        return dp;
                    }).ToList();
                }
                return m_datapoints;
            }
        }
    }
}
