/*
 * Identifies an icon by a string id and keeps four image byte arrays. Changes to the id raise
 * PropertyChanged, so bound views refresh. Only the id is read from or written to XML; the image
 * arrays are not part of that persistence.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library
{
    [DebuggerDisplay("{Id}")]
    public class Icon : System.ComponentModel.INotifyPropertyChanged
    {
        private const String AT_ID = "id";

        private String id;

        public String Id
        {
            get { return id; }
            // Raises the change event only when the new id differs, so setting the same value does
            // not notify.
            set
            {
                if (id != value)
                {
                    id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        public Byte[] ImageTiny { get; set; }

        public Byte[] ImageSmall { get; set; }

        public Byte[] ImageMedium { get; set; }

        public Byte[] ImageLarge { get; set; }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            if (PropertyChanged != null) 
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion

        #region IO operations

        /// <summary>
        /// The reader is disposed when this returns, so the caller should pass a reader it will not
        /// use again, such as a subtree reader.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
            }
        }

        /// <summary>
        /// The export flag is not used; the only output is the id attribute.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
        }

        #endregion
    }
}
