namespace Peldenor.Core.Data.Entities
{
    using System;
    using System.Data;
    using System.Data.Objects;
    using System.Data.Objects.DataClasses;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    public class EntityValidator
    {
        [DataMember]
        public EntityObject Entity {
            get; // Needs to be public as well as DataMember for WCF transmitting
            private set;
        }

        /// <summary>
        /// Kept out of the data contract, so handlers are lost when the validator is sent over WCF.
        /// </summary>
        private event EventHandler<DataErrorEventArgs> _validationRequested;
        /// <summary>
        /// Validation request event handler that is invoked when validation for a specific property is needed for a specific entity. Not DataMember, thus not transmissible over WCF.
        /// </summary>
        public event EventHandler<DataErrorEventArgs> ValidationRequested {
            add { _validationRequested += value; }
            remove { _validationRequested -= value; }
        }

        private string _error;
        public string Error {
            get { return _error; }
        }

        public EntityValidator(EntityObject entity) {
            this.Entity = entity;
        }

        /// <summary>
        /// Returns false if any scalar property fails. Error keeps the message from the last
        /// property that failed, and is reset to null at the start of each run.
        /// </summary>
        public bool Validate() {
            bool ret = true;
            _error = null;
            // Avoids problems associated with reflecting IEntityWithKey.EntityKey
            PropertyInfo[] properties = this.Entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Every scalar property is validated even after one fails, so handlers see all
            // properties.
            foreach (PropertyInfo item in properties) { //Reflect scalars only, not to be confused with *complex* properties
                if (item.GetCustomAttributes(typeof(EdmScalarPropertyAttribute), false).Length > 0) {
                    ret = ((Validate(item.Name) != null) ? false : ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Raises a validation request for a particular property and returns the error message if invalid, null otherwise
        /// </summary>
        public string Validate(string propertyName) {
            // With no handler attached, every property counts as valid.
            if (_validationRequested != null) {
                DataErrorEventArgs args = new DataErrorEventArgs(propertyName);
                _validationRequested(this, args);
                // Error is only set, never cleared here. A property that validates cleanly later
                // does not erase an earlier message.
                if (!string.IsNullOrEmpty(args.Message)) { _error = args.Message; }
                return string.IsNullOrEmpty(args.Message) ? null : args.Message;
            }
            return null;
        }
    }
}
