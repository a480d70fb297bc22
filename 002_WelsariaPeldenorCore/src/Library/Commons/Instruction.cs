/*
 * Represents an ordered, localized instruction owned by a product or channel type, with an id, an
 * integer-backed type, an optional image and an optional activation. Read parses attributes, then
 * child localized strings and an activation from its own subtree. Write emits attributes, the
 * activation only when it is valid, and the localized strings unless exporting. Clone fills a new
 * instance without overwriting an Id or a non-zero Order already given, deep-copies the
 * activation, and rebinds criterion parameters when both instructions share an owner.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [DebuggerDisplay("{Id}")]
    public class Instruction : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IOrdered, IChannelTypeVisitable, IProductVisitable
    {
        private string id;
        private InstructionType type;
        private int order;
        private Activation activation;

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

        public InstructionType Type
		{
			get { return type; }
			set
			{
                if (value != type)
                {
                    type = value;
                    OnPropertyChanged("Type");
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

		public byte[] Image { get; set; }

        public Activation Activation
		{
			get { return activation; }
			set
			{
				// Unlike the other setters, this one raises PropertyChanged even when the same
				// activation is assigned again.
				activation = value;
				OnPropertyChanged("Activation");
			}
		}

		public IWithInstructions ProductOrChannelType { get; private set; }

		public string Path
		{
			// For id "step1" this gives the owner's path followed by "/instruction[step1]".
			get { return ProductOrChannelType.Path + "/instruction[" + Id + "]"; }
		}

		/// <summary>
		/// Create a new Instruction
		/// </summary>
        public Instruction(IWithInstructions productOrChannelType, string id = null, InstructionType type = InstructionType.PowerOn, int order = 0, byte[] image = null)
		{
			ProductOrChannelType = productOrChannelType;
            Id = id;
            Type = type;
            Order = order;
            Image = image;
	    }

		internal void Clone(Instruction source)
		{
			// Order 0 and a null Id count as unset here, so values passed to the constructor take
			// precedence over the source's.
			base.Clone(source);
			if (Id == null)
			{
				Id = source.Id;
			}
			Type = source.Type;
			if (Order == 0)
			{
				Order = source.Order;
			}
			Image = source.Image;
			if (source.Activation != null)
			{
				// A new Activation rooted at this instruction receives the source's data, so the
				// two instructions never share an activation object.
				Activation = new Activation(this);
				Activation.Clone(source.Activation);
			}
			// Compares owners by reference; a copy made for a different owner keeps its criteria
			// unbound.
			if (source.ProductOrChannelType == ProductOrChannelType)
			{
				UpdateCriterionParameters();
			}
		}

		public void UpdateCriterionParameters()
		{
			// The owner must be a Product or a ChannelType when an activation exists, because a
			// channel type's parameters are read through the cast. Only products supply channels.
			var product = ProductOrChannelType as Product;
			var type = ProductOrChannelType as ChannelType;
			if (Activation != null)
			{
				Activation.UpdateCriterionParameters(product != null ? product.Parameters : type.Parameters, product != null ? product.Channels : null);
			}
		}

		public void Accept(IWithInstructionVisitor visitor)
		{
			// Visit's boolean result decides whether to descend, and the activation is visited
			// only when it has a condition.
			if (visitor.Visit(this))
			{
				if (Activation != null && Activation.Condition != null)
				{
					Activation.Accept(visitor);
				}
			}
		}

		public void Accept(IChannelTypeVisitor visitor)
		{
			Accept((IWithInstructionVisitor) visitor);
		}

		public void Accept(IProductVisitor visitor)
		{
			Accept((IWithInstructionVisitor) visitor);
		}

		#region IDataErrorInfo Members

		public string Error
		{
			get { return ""; }
		}

		public string this[string columnName]
		{
			get
			{
				switch (columnName)
				{
					case "Id":
						if (string.IsNullOrWhiteSpace(Id))
						{
							return "The Id is mandatory";
						}
						if (Id.Contains(" "))
						{
							return "The Id must not contain space character(s)";
						}
						// Uniqueness is checked against the owner's other instructions, with this
						// instance excluded by reference.
						if (ProductOrChannelType.Instructions.Any(i => i.Id == Id && i != this))
						{
							return "The Id must be unique";
						}
						if (Id.EndsWith(".changeme"))
						{
							return "The Id needs to be changed";
						}
						break;

					case "Order":
						if (Order == 0)
						{
							return "The order is mandatory";
						}
						break;
					case "Description":
						if (!ValidateLocalizedString("desc"))
						{
							return "The label is mandatory";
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
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		#endregion

		#region Read

		private const string AT_ID = "id";
        private const string AT_INSTRUCTION_TYPE = "type";
        private const string AT_ORDER = "order";
		private const string EL_ACTIVATION = "activation";
        
		/// <summary>
		/// Disposes the reader when finished. A type attribute that is missing or not an integer
		/// leaves Type unchanged, and a parsed integer is cast to the enum without a range check. A
		/// non-numeric order throws FormatException. The activation gets its own subtree reader, so
		/// disposing that reader does not end this loop.
		/// </summary>
		internal void Read(XmlReader reader)
		{
			using (reader)
			{
				reader.MoveToContent();

				Id = reader.GetAttribute(AT_ID);
				int type;
				if (Int32.TryParse(reader.GetAttribute(AT_INSTRUCTION_TYPE), out type))
				{
					Type = (InstructionType)type;
				}
				if (reader.GetAttribute(AT_ORDER) != null)
				{
					Order = int.Parse(reader.GetAttribute(AT_ORDER));
				}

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
							case EL_ACTIVATION:
								var activation = new Activation(this);
								activation.Read(reader.ReadSubtree(), false);
								Activation = activation;
								break;
						}
					}
				}
			}
		}

		internal void ReadL10N(string lang, XmlReader reader)
		{
			var l10 = new L10N.InstructionL10N();
			l10.Read(reader);
			// Registers the parsed localization under the language code that was passed in.
			Localizations.Add(lang, l10);
		}
		
		#endregion

		#region Write

		internal void Write(XmlWriter writer, bool export)
		{
			writer.WriteAttributeString(AT_ID, Id);
			writer.WriteAttributeString(AT_INSTRUCTION_TYPE, ((int)Type).ToString());
			writer.WriteAttributeString(AT_ORDER, Order.ToString());
			// An invalid activation is dropped from the output rather than written partially.
			if (Activation != null && Activation.IsValid)
			{
				writer.WriteStartElement(EL_ACTIVATION);
				Activation.Write(writer, export);
				writer.WriteEndElement();
			} 
			// Export output omits the localized strings.
			if (!export)
			{
				WriteLocalizedItem(writer);
			}
		}

		/// <summary>
		/// Writes the id so the localization can be matched to its instruction, then the entry for
		/// lang.
		/// </summary>
		internal void WriteL10N(string lang, XmlWriter writer)
		{
			writer.WriteAttributeString(AT_ID, Id);

			Localizations[lang].Write(writer);
        }

		#endregion
    }
}
