/*
 * Event data for validation errors: a property name fixed at construction and a settable message.
 */
namespace Peldenor.Core.Data.Entities
{
    using System;

    public class DataErrorEventArgs : EventArgs
    {
        public string PropertyName { get; protected set; }

        public string Message { get; set; }

        public DataErrorEventArgs(string propertyName) {
            this.PropertyName = propertyName;
        }
    }
}
