using System;
using System.ComponentModel;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Object that holds information about a single attribute activation 
    /// (and the algorithms to compute activations)
    /// </summary>
    class AttributeActivation
    {
        public BusAttribute Attribute { get; private set; }
        
        string m_value;

        public string Value
        {
            get => m_value;
            // Every assignment shifts the previous value into OldValue, even an unchanged one, so
            // OldValue is the value before the last assignment.
            set { OldValue = m_value; m_value = value; }
        }

        public string OldValue { get; private set; }


        bool m_isActive;

        public bool IsActive
        {
            get => m_isActive;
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
            // Starts from the attribute's current value and activation.
            this.Attribute = attr;
            OldValue = attr.Value;
            m_value = OldValue;
            m_isActive = attr.IsActive;
        }
    }


    /// <summary>
    /// Wrapper around BusParameter that provides notification.
    /// </summary>
    public class ProcessingParameter : INotifyPropertyChanged
    {
        /// <summary>
        /// The parameter that must be processed.
        /// </summary>
        public BusParameter Parameter { get; private set; }

        string m_value;

        /// <summary>
        /// The new value of the parameter (not yet applied).
        /// </summary>
        public string Value
        {
            get => m_value;
            set
            {
                // Only a real change moves the previous value into OldValue. After "a", "b", "c"
                // OldValue is "b". Value changes raise no PropertyChanged.
                if (value != m_value)
                {
                    OldValue = m_value;
                    m_value = value;
                }
            }
        }

        /// <summary>
        /// Gets the original value of the parameter (when the ProcessingParameter is constructed).
        /// </summary>
        public string OldValue { get; private set; }

        bool m_isActive;

        /// <summary>
        /// The new state of the parameter (will the parameter be active after the function's configuration)?
        /// </summary>
        public bool IsActive
        {
            get => m_isActive;
            set
            {
                if (value != m_isActive)
                {
                    m_isActive = value;
                    // Notification fires only when the activation actually changes.
                    OnPropertyChanged(nameof(IsActive));
                }
            }

        }


        /// <summary>
        /// Constructs a new ProcessingParameter.
        /// </summary>
        /// <param name="param"></param>
        public ProcessingParameter(BusParameter param)
        {
            // Value and activation are copied from the parameter; this wrapper never writes back
            // to the BusParameter.
            this.Parameter = param;
            OldValue = param.Value;
            m_value = OldValue;
            m_isActive = param.IsActive;
        }


        #region INotifyPropertyChanged


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
