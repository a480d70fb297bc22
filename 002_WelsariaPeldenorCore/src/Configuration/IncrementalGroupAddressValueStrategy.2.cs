using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration {
    /// <summary>
    /// Vygeneruje novou co_id v rasözacním poĜadí
    /// </summary>
    public class IncrementalGroupAddressValueStrategy : AbstractGroupAddressValueStrategy {
        private IncrementalGroupAddressValueStrategyHelper m_strategy;
        private IncrementalGroupAddressValueStrategyHelper m_supervisionStrategy;

        /// <summary>
        /// Normal and supervision addresses come from two independent helpers, each with its own
        /// range and used list, so one never consumes values from the other.
        /// </summary>
        public IncrementalGroupAddressValueStrategy(int minValue, int maxValue, int minSupervisionValue, int maxSupervisionValue)
            : base(minValue, maxValue, minSupervisionValue, maxSupervisionValue) {
            m_strategy = new IncrementalGroupAddressValueStrategyHelper(minValue, maxValue);
            m_supervisionStrategy = new IncrementalGroupAddressValueStrategyHelper(minSupervisionValue, maxSupervisionValue);
        }

        /// <summary>
        /// Áadres, který nesmi bête uûivan? (pouûít po kaûdej obnovu synchroni cní)
        /// </summary>
        public override IEnumerable<int> UsedValues {
            // This resets the normal helper's position to the start of its range. Set it before
            // the first GetValue, because the helper's used list is null until then.
            set {
                m_strategy.UsedValues = value;
            }
        }

        /// <summary>
        /// Áadres, který nesmi bête uûivan? (pouûít po kaûdej obnovu synchroni cní)
        /// </summary>
        public override IEnumerable<int> UsedSupervisionValues {
            set {
                m_supervisionStrategy.UsedValues = value;
            }
        }

        /// <summary>
        /// Novej co_id
        /// </summary>
        public override int GetValue(IEnumerable<GroupAddressDatapoint> datapoints) {
            return m_strategy.GetValue();
        }

        /// <summary>
        /// Áadres pro supervision
        /// </summary>
        public override int GetSupervisionValue(BusFunction function, Datapoint datapoint, Welsaria.Peldenor.Core.Library.WidgetTypes.WidgetDatapoint widgetDatapoint) {
            return m_supervisionStrategy.GetValue();
        }
    }

    /// <summary>
    /// Hands out values in ascending order, each starting a block of m_increment consecutive
    /// values, skipping used values. Used values are read only in sorted order, so the position
    /// only moves forward.
    /// </summary>
    public class IncrementalGroupAddressValueStrategyHelper {
        private int m_minValue;
        private int m_maxValue;
        private int m_increment;
        /// <summary>
        /// zorady od nejmenĜÌho
        /// </summary>
        private List<int> m_usedValues;
        private int m_currentValue;
        private int m_currentUsedIndex;

        public bool IsDepleted { get; private set; }

        public bool SortUsedValues { get; set; } = true;

        public IncrementalGroupAddressValueStrategyHelper(int minValue, int maxValue, int increment = 1) {
            m_minValue = minValue;
            m_maxValue = maxValue;
            m_increment = increment;
        }

        /// <summary>
        /// Áadres, který nesmi bête uûivan? (pouûít po kaûdej obnovu synchroni cní)
        /// </summary>
        public IEnumerable<int> UsedValues {
            get {
                return m_usedValues;
            }
            // The list is copied and sorted, and the position restarts just below m_minValue. Used
            // values below the range are skipped up front so they never block a value. Example:
            // min 1, used {5, 0, 2} sorts to {0, 2, 5}; the index starts at 2.
            set {
                m_usedValues = new List<int>(value);
                m_usedValues.Sort();
                m_currentValue = m_minValue - m_increment;
                m_currentUsedIndex = 0;
                while (m_currentUsedIndex < m_usedValues.Count) {
                    int usedValue = m_usedValues[m_currentUsedIndex];
                    if (usedValue >= m_minValue)
                        break;
                    m_currentUsedIndex++;
                }
            }
        }

        /// <summary>
        /// Novej co_id
        /// </summary>
        public int GetValue() {
            // Fails early when even the next block, without any skipping, would exceed m_maxValue.
            // Example: increment 1, max 10, current 10: 10 + 2 - 1 = 11 > 10.
            if (m_currentValue + m_increment * 2 - 1 > m_maxValue) {
                IsDepleted = true;
                throw new NoMoreGroupAddressException();
            }

            m_currentValue += m_increment;
            // Used values below the candidate are passed over. A used value inside the candidate
            // block pushes the candidate one increment further. Example: increment 1, used {1, 2},
            // min 1 gives 3.
            while (m_currentUsedIndex < m_usedValues.Count) {
                int usedValue = m_usedValues[m_currentUsedIndex];
                if (usedValue >= m_currentValue) {
                    // pokud se najde voln? a prost?ledn? p?Ìd?l po celou dobu, pak jen vr?Íme hodnotu d?lky m_increment
                    if (m_currentValue + m_increment <= usedValue) {
                        break;
                    }
                    m_currentValue += m_increment;
                }
                m_currentUsedIndex++;
            }
            // Checked again, because skipping may have moved the block past m_maxValue. Every
            // throw also sets IsDepleted.
            if (m_currentValue + m_increment - 1 > m_maxValue) {
                IsDepleted = true;
                throw new NoMoreGroupAddressException();
            }
            return m_currentValue;
        }
    }

}
