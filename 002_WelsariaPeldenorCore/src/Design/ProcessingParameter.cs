/*
 * Holds the pending value and activation flag of a bus attribute or parameter. Each starts from
 * the current Value and IsActive and keeps the prior value in OldValue.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Attribute counterpart to ProcessingParameter, without change notification.
    /// </summary>
    class AttributeActivation
    {
        public BusAttribute Attribute { get; private set; }
        private string m_value;
        public string Value
        {
            get { return m_value; }
            set
            {
                // OldValue is overwritten even when the value is unchanged, so setting "b" twice
                // leaves OldValue "b".
                OldValue = m_value;

                m_value = value;
            }
        }
        public string OldValue { get; private set; }
        private bool m_isActive;
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                if (value != m_isActive)
                {
                    m_isActive = value;
                }
            }
        }

        public AttributeActivation(BusAttribute attr)
        {
            Attribute = attr;
            OldValue = attr.Value;
            m_value = OldValue;
            IsActive = attr.IsActive;
        }
    }

    /// <summary>
    /// Processing parameter, holds the pending value and activation state of a BusParameter without updating the database.
    /// </summary>
    public class ProcessingParameter : INotifyPropertyChanged
    {
        public BusParameter Parameter { get; private set; }
        private string m_value;
        public string Value
        {
            get { return m_value; }
            set
            {
                // OldValue moves only on a real change: "a" then "b" gives OldValue "a", and
                // setting "b" again keeps "a".
                if (value != m_value)
                {
                    OldValue = m_value;

                    m_value = value;
                }
            }
        }
        public string OldValue { get; private set; }
        private bool m_isActive;
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                if (value != m_isActive)
                {
                    m_isActive = value;
                    // Only IsActive raises PropertyChanged; Value changes raise nothing.
                    OnPropertyChanged();
                }
            }
        }

        public ProcessingParameter(BusParameter param)
        {
            Parameter = param;
            OldValue = param.Value;
            m_value = OldValue;
            IsActive = param.IsActive;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Reading the delegate into a local first avoids a race with handlers detaching
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
