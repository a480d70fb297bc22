/*
 * Represents an ordered, localized list entry with an id and a value, whose Path hangs off a
 * parent model object. Equality and hashing use only the Id. Read and Write map it to XML
 * attributes plus localized child strings. Write falls back to the Id when Value is empty, and the
 * basic flag is written only when false and read as true unless it is exactly "false".
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.ParameterTypes;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [DebuggerDisplay("{Id}")]
    public class ListItem : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IParameterTypeVisitable
    {
		private string id;
		private string value;
		private int order;
		/// <summary>
		/// Set only by the public constructor; items made through the internal constructor have no
		/// parent, and reading Path on them dereferences null.
		/// </summary>
		private IModelObject parent;

		public string Id
		{
			get { return id; }
			set
			{
				if (value != id)
				{
					id = value;
					OnPropertyChanged("Id");
				}
			}
		}

		public string Value
		{
			get { return value; }
			set
			{
				if (value != this.value)
				{
					this.value = value;
					OnPropertyChanged("Value");
				}
			}
		}

		public int Order
		{
			get { return order; }
			set
			{
				if (value != order)
				{
					order = value;
					OnPropertyChanged("Order");
				}
			}
		}

		public bool IsBasic { get; set; }

		public string Path
		{
			get { return parent.Path + "/item[" + Id + "]"; }
		}

		/// <summary>
		/// New items start as basic; only Read or Clone can turn the flag off.
		/// </summary>
		internal ListItem(string id, string value, int order)
		{
			Id = id;
			Value = value;
			Order = order;
			IsBasic = true;
		}

		/// <summary>
		/// Create a new ListItem
		/// </summary>
		/// <param name="parent">The parent model object</param>
		/// <param name="id">The id of this item (can be null)</param>
		public ListItem(IModelObject parent, string id = null, int order = 0) 
            : this(id, (string)null, order)
		{
			// Chaining through the internal constructor leaves Value null and IsBasic true before
			// the parent is stored.
			this.parent = parent;
		}

		/// <summary>
		/// A null Id or a zero Order counts as unset, so values given at construction are kept. The
		/// parent is not copied.
		/// </summary>
		internal void Clone(ListItem source)
		{
			base.Clone(source);
			if (Id == null)
				Id = source.Id;
            if (Order == 0)
                Order = source.Order;
			Value = source.Value;
			IsBasic = source.IsBasic;
		}

		public void Accept(IParameterTypeVisitor visitor)
		{
			visitor.Visit(this);
		}


		/// <summary>
		/// Two items with the same Id are equal whatever their values or parents, including two
		/// items whose Id is null.
		/// </summary>
		public override bool Equals(object obj)
		{
			var item = obj as ListItem;
			return (item != null && (item.Id == Id));
		}

		public override int GetHashCode()
		{
			// Items with a null Id fall back to the object's default hash.
			return (Id == null ? base.GetHashCode() : Id.GetHashCode());
		}

		#region IDataErrorInfo Members

		public string Error
		{
			get { return ""; }
		}

		/// <summary>
		/// Each message names the item, by order when the Id is blank and otherwise by Id, so
		/// errors stay identifiable in a list.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				switch (columnName)
				{
					case "Id":
						if (string.IsNullOrWhiteSpace(Id))
						{
							return "Item at order " + Order + ": The Id is mandatory";
						}
                        //It's use in HTML and XML
						else if (Id.Contains(" "))
						{
							return "Item " + Id + ": The Id must not contain space character(s)";
						}
						else if (Id.EndsWith(".changeme"))
						{
							return "Item " + Id + ": The Id needs to be changed";
						}
						break;

					case "Value":
						if (string.IsNullOrWhiteSpace(Value))
						{
							return "Item " + Id + ": The value is mandatory";
						}
						break;

					case "Label":
						if (!ValidateLocalizedString("label"))
						{
							return "Item " + Id + ": The label is mandatory";
						}
						break;
				}

				return null;
			}
		}

		#endregion

		#region Inotify changed

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}
		
		#endregion

		#region Read

        private const string AT_ID = "id";
		private const string AT_VALUE = "value";
        private const string AT_ORDER = "order";
		private const string AT_BASIC = "basic";

		/// <summary>
		/// Disposes the reader when done. A non-numeric order throws FormatException, and a missing
		/// basic attribute means basic.
		/// </summary>
		internal void Read(XmlReader reader)
		{
			using (reader)
			{
				reader.MoveToContent();

				Id = reader.GetAttribute(AT_ID);
				Value = reader.GetAttribute(AT_VALUE);
				if (reader.GetAttribute(AT_ORDER) != null)
				{
					Order = int.Parse(reader.GetAttribute(AT_ORDER));
				}
				IsBasic = (reader.GetAttribute(AT_BASIC) != "false");
				
				while (reader.Read())
				{
					if (reader.IsStartElement())
					{
						string name = reader.LocalName;
						switch (name)
						{
							case EL_LOCALIZED_STRING:
								ReadLocalizedItem(reader);
								break;
						}
					}
				}
			}
		}

		internal void ReadL10N(string lang, XmlReader reader)
		{
			var l10 = new ListItemL10N();
			l10.Read(reader);
			Localizations.Add(lang, l10);
		} 

		#endregion

		#region Write

		internal void Write(XmlWriter writer, bool export)
		{
			writer.WriteAttributeString(AT_ID, Id);
			// An item with Id "red" and an empty Value is written with value "red", so reading it
			// back gives Value "red".
			if (!string.IsNullOrEmpty(Value))
			{
				writer.WriteAttributeString(AT_VALUE, Value);
			}
			else
			{
				writer.WriteAttributeString(AT_VALUE, Id);
			}
			writer.WriteAttributeString(AT_ORDER, Order.ToString());
			if (!IsBasic)
			{
				writer.WriteAttributeString(AT_BASIC, "false");
			}
			if (!export)
			{
				WriteLocalizedItem(writer);
			}
        }

		/// <summary>
		/// Writes the id so the localization can be matched to its item, then the entry for lang.
		/// </summary>
		internal void WriteL10N(string lang, XmlWriter writer)
		{
			writer.WriteAttributeString(AT_ID, Id);

			Localizations[lang].Write(writer);
		}

		#endregion
    }
}
