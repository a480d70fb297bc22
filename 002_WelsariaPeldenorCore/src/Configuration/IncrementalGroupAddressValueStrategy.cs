/*
 * Hands out group address values by walking upward from a minimum and skipping values already in
 * use. The strategy keeps two independent helpers, one for ordinary values and one for supervision
 * values, each with its own range and used list. Assigning UsedValues or UsedSupervisionValues
 * resets the matching helper's cursor, and it must happen before the first GetValue or
 * GetSupervisionValue call. Each helper keeps its used list in ascending order with an index into
 * it, so successive calls move forward through both together. When the range runs out, GetValue
 * sets IsDepleted and throws NoMoreGroupAddressException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration
{
    public class IncrementalGroupAddressValueStrategy : AbstractGroupAddressValueStrategy
    {
        private IncrementalGroupAddressValueStrategyHelper m_strategy;
        private IncrementalGroupAddressValueStrategyHelper m_supervisionStrategy;

        public IncrementalGroupAddressValueStrategy(
            int minValue, int maxValue, int minSupervisionValue, int maxSupervisionValue
            ) : base(minValue, maxValue, minSupervisionValue, maxSupervisionValue)
        {
            m_strategy = new IncrementalGroupAddressValueStrategyHelper(minValue, maxValue);
            m_supervisionStrategy = new IncrementalGroupAddressValueStrategyHelper(minSupervisionValue, maxSupervisionValue);
        }

        public override IEnumerable<int> UsedValues { 
            set => m_strategy.UsedValues = value; 
        }

        public override IEnumerable<int> UsedSupervisionValues { 
            set => m_supervisionStrategy.UsedValues = value; 
        }

        /// <summary>
        /// The arguments are ignored, and the result is just the next free value of the main range.
        /// </summary>
        public override int GetValue(IEnumerable<GroupAddressDatapoint> datapoints)
        {
            return m_strategy.GetValue();
        }

        /// <summary>
        /// The arguments are ignored, and the result is just the next free value of the supervision
        /// range.
        /// </summary>
        public override int GetSupervisionValue(Model.BusFunction function, Library.ChannelTypes.Datapoint datapoint, Library.WidgetTypes.WidgetDatapoint widgetDatapoint)
        {
            return m_supervisionStrategy.GetValue();
        }
    }

    public class IncrementalGroupAddressValueStrategyHelper
    {
        private int m_minValue;
        private int m_maxValue;
        private int m_increment;
        private List<int> m_usedValues;
        private int m_currentValue;
        private int m_currentUsedIndex;

        public IncrementalGroupAddressValueStrategyHelper(int minValue, int maxValue, int increment = 1)
        {
            m_minValue = minValue;
            m_maxValue = maxValue;
            m_increment = increment;
        }

        public bool SortUsedValues { get; set; } = true;
        public bool IsDepleted { get; private set; }

        public IEnumerable<int> UsedValues
        {
            get { return m_usedValues; }
            set
            {
                // GetValue walks this list with a forward-only index, so it must be ascending:
                // either SortUsedValues is true or the caller passes sorted values. SortUsedValues
                // must be set before this setter runs for the choice to apply.
                m_usedValues = new List<int>(value);
                if (SortUsedValues)
                {
                    m_usedValues.Sort();
                }

                // The cursor starts one step below the minimum so the first GetValue lands on
                // m_minValue, and used entries below the minimum are skipped here once.
                m_currentValue = m_minValue - m_increment;
                m_currentUsedIndex = 0;

                while (m_currentUsedIndex < m_usedValues.Count)
                {
                    var currentUsed = m_usedValues[m_currentUsedIndex];
                    if (currentUsed >= m_minValue)
                    {
                        break;
                    }

                    m_currentUsedIndex++;
                }

            }
        }

        public int GetValue()
        {
            // Fails early when the block starting at the next step would already end past
            // m_maxValue.
            if (m_currentValue + m_increment * 2 - 1 > m_maxValue)
            {
                IsDepleted = true;
                throw new NoMoreGroupAddressException();
            }

            m_currentValue = m_currentValue + m_increment;

            // With min 1, max 5, step 1 and used {2,3}, the first call returns 1. The second moves
            // to 2, collides with 2 and then 3, and returns 4.
            while (m_currentUsedIndex < m_usedValues.Count)
            {
                var currentUsed = m_usedValues[m_currentUsedIndex];

                if (currentUsed >= m_currentValue)
                {
                    if (m_currentValue + m_increment <= currentUsed)
                    {
                        // OK
                        break;
                    }
                    else
                    {
                        m_currentValue = m_currentValue + m_increment;
                    }
                }

                m_currentUsedIndex++;
            }

            // Skipping collisions can push the cursor past the range, so the limit is checked
            // again.
            if (m_currentValue + m_increment - 1 > m_maxValue)
            {
                IsDepleted = true;
                throw new NoMoreGroupAddressException();
            }

            return m_currentValue;
        }
    }
}
