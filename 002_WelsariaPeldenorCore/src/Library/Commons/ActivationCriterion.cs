/*
 * Holds one condition of an activation: a parameter, optionally scoped to a channel, compared with
 * Value by Operator. Resolve builds the criterion's key, looks it up in a dictionary of current
 * values and compares the two. When the key is missing, it returns Skip or False depending on
 * SkipIfInactive. Read only fills ParameterId and ChannelId from XML attributes and leaves the
 * Parameter and Channel objects unassigned, while Write takes its ids from those objects, so
 * something must bind them between reading and writing. Setters raise PropertyChanged only on a
 * real change, and the IDataErrorInfo indexer checks Value and Parameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons.L10N;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class ActivationCriterion : IActivationCondition, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IChannelTypeVisitable, IProductVisitable
    {
		private string m_value;
		private CriterionOperator m_operator;
		private bool m_skipIfInactive;
		private Parameter m_parameter;
		private Channel m_channel;

		/// <summary>
		/// Raw ids as read from XML or copied by Clone, available before any object is bound; the
		/// Parameter and Channel setters overwrite them, with null when the object is cleared.
		/// </summary>
		internal string ParameterId;
		internal string ChannelId;

		/// <summary>
		/// Created lazily by GetMergedCriterions with this criterion as its only entry, under the
		/// Key computed at that first call; later changes to Parameter or Channel do not rekey it.
		/// </summary>
		private Dictionary<string, ActivationCriterion> m_mergedCriterions;

		public string Value
		{
			get 
			{
				return m_value;
			}

			set
			{
				if (m_value != value)
				{
					m_value = value;
					OnPropertyChanged("Value");
				}
			}
		}

    	public CriterionOperator Operator
		{
			get
			{
				return m_operator;
			}

			set
			{
				if (m_operator != value)
				{
					m_operator = value;
					OnPropertyChanged("Operator");
				}
			}
		}

    	public bool SkipIfInactive
		{
			get
			{
				return m_skipIfInactive;
			}

			set
			{
				if (m_skipIfInactive != value)
				{
					m_skipIfInactive = value;
					OnPropertyChanged("SkipIfInactive");
				}
			}
		}

    	public Parameter Parameter
		{
			get
			{
				return m_parameter;
			}

			set
			{
				if (m_parameter != value)
				{
                    m_parameter = value;
                    // The null-conditional keeps ParameterId in step, so clearing the parameter
                    // also clears the id.
                    ParameterId = m_parameter?.Id;
					OnPropertyChanged("Parameter");
				}
			}
		}

		public Channel Channel
		{
			get
			{
				return m_channel;
			}

			set
			{
				if (m_channel != value)
				{
					m_channel = value;
					ChannelId = m_channel?.Id;
					OnPropertyChanged("Channel");
				}
			}
		}

		internal bool IsInChannelType { get; private set; }

    	public string Key
		{
			// Needs a non-null Parameter, since BuildKey reads param.Id unconditionally and a null
			// Parameter raises NullReferenceException.
			get { return BuildKey(Parameter, Channel); }
		}

		/// <summary>
		/// Channel id "c1" with parameter "p2" gives "c1|p2"; with no channel the key is just "p2",
		/// matching the keys Resolve expects in its values dictionary.
		/// </summary>
		internal static string BuildKey(Parameter param, Welsaria.Peldenor.Core.Library.Products.Channel channel)
		{
			if (channel == null)
				return param.Id;
			return channel.Id + "|" + param.Id;
		}
		
    	public Activation Root { get; private set; }
		public string Path
		{
			get
			{
				// With parameter "p2" this yields Root.Path + "/criterion/p2"; without a parameter
				// it ends at "/criterion".
				return Root.Path + "/criterion" + (Parameter != null ? "/" + Parameter.Id : "");
			}
		}

		/// <summary>
		/// Create a new ActivationCriterion
		/// </summary>
		/// <param name="root">The parent activation</param>
		public ActivationCriterion(Activation root)
		{
			Root = root;
			// Equal is the default because Write emits no operator attribute for Equal and Read
			// leaves the operator untouched when that attribute is absent, so Equal survives a
			// round trip.
			m_operator = CriterionOperator.Equal;
		}

		/// <summary>
		/// Copies the ids rather than the Parameter and Channel objects, so the copy stays unbound
		/// until those properties are assigned.
		/// </summary>
		internal void Clone(ActivationCriterion source)
		{
			Value = source.Value;
			Operator = source.Operator;
			SkipIfInactive = source.SkipIfInactive;
			ParameterId = source.ParameterId;
			ChannelId = source.ChannelId;
		}

		public IReadOnlyDictionary<string, ActivationCriterion> GetMergedCriterions()
		{
			if (m_mergedCriterions == null)
			{
				m_mergedCriterions = new Dictionary<string, ActivationCriterion> {{Key, this}};
			}

			return m_mergedCriterions;
		}

		/// <summary>
		/// Equal and NonEqual compare the strings as they are. The ordered operators parse both
		/// sides with double.Parse under the current culture, so a non-numeric side throws
		/// FormatException. Example: Greater with Value "10" and a read value "12.5" gives True. A
		/// key absent from values means the parameter is inactive: the result is Skip when
		/// SkipIfInactive is set, otherwise False.
		/// </summary>
		public ActivationCriterionResolution Resolve(Dictionary<string, string> values)
		{
			if (values.TryGetValue(Key, out string readValue))
			{
				switch (Operator)
				{
					case CriterionOperator.Equal:
						return readValue == Value ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					case CriterionOperator.NonEqual:
						return readValue != Value ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					case CriterionOperator.Greater:
						return double.Parse(readValue) > double.Parse(m_value) ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					case CriterionOperator.GreaterOrEqual:
						return double.Parse(readValue) >= double.Parse(m_value) ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					case CriterionOperator.Lesser:
						return double.Parse(readValue) < double.Parse(m_value) ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					case CriterionOperator.LesserOrEqual:
						return double.Parse(readValue) <= double.Parse(m_value) ? ActivationCriterionResolution.True : ActivationCriterionResolution.False;
					default:
						return ActivationCriterionResolution.False;
				}
			}
			else
			{
				return SkipIfInactive ? ActivationCriterionResolution.Skip : ActivationCriterionResolution.False;
			}
		}

    	/// <summary>
    	/// Covers only the mandatory checks; the indexer's rule that the parameter must not be the
    	/// activation's own parent is not part of it.
    	/// </summary>
    	public bool IsValid
    	{
    		get
    		{
				return (!string.IsNullOrWhiteSpace(Value) && Parameter != null);
    		}
    	}

		private void parameter_ParameterDeleted(Parameter param)
		{
			// Setting null through the property also clears ParameterId and raises
			// PropertyChanged.
			Parameter = null;
		}

		public void Accept(IActivationVisitor visitor)
		{
			visitor.Visit(this);
		}

		public void Accept(IChannelTypeVisitor visitor)
		{
			// Both visitor kinds are routed to the IActivationVisitor overload; a visitor that
			// does not implement that interface makes the cast throw InvalidCastException.
			Accept((IActivationVisitor) visitor);
		}

		public void Accept(IProductVisitor visitor)
		{
			Accept((IActivationVisitor)visitor);
		}


		#region IDataErrorInfo Members

		public string Error
		{
			get { return ""; }
		}

		/// <summary>
		/// Returns null when the named property is valid; names other than "Value" and "Parameter"
		/// always pass.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				switch (columnName)
				{
					case "Value":
						// The value is mandatory
						if ((Value == null) || (Value.Trim() == ""))
						{
							return "The value is mandatory";
						}
						break;

					case "Parameter":
						// The parameter is mandatory
						if (Parameter == null)
						{
							return "The parameter is mandatory";
						}
						// The parameter of the criterion cannot be the product containing this activation
						else if (Root.Parent == Parameter)
						{
							return "The parameter cannot activate itself";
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
			// Copying the delegate first means a handler removed between the null check and the
			// call cannot cause a null invocation.
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}

		#endregion

		#region Read

		private const string AT_VALUE = "value";
		private const string AT_PARAM = "param";
		private const string AT_CHANNEL = "channel";
		private const string AT_OPERATOR = "operator";
		private const string AT_SKIP = "skipIfInactive";

		private const string OP_EQUAL = "eq";
		private const string OP_GREATER = "gt";
		private const string OP_GREATER_OR_EQUAL = "gteq";
		private const string OP_LESSER = "lt";
		private const string OP_LESSER_OR_EQUAL = "lteq";
		private const string OP_NONEQUAL = "neq";
		
		/// <summary>
		/// Disposes the reader when done, so callers hand in a subtree reader. An unknown operator
		/// string leaves the current operator in place. When the skip attribute is present, only
		/// the exact text "true" sets it; any other text clears it.
		/// </summary>
		internal void Read(XmlReader reader, bool isInChannelType)
		{
			IsInChannelType = isInChannelType;
			using (reader)
			{
				reader.MoveToContent();

				ParameterId = reader.GetAttribute(AT_PARAM);
				Value = reader.GetAttribute(AT_VALUE);
				ChannelId = reader.GetAttribute(AT_CHANNEL);

				if (reader.GetAttribute(AT_OPERATOR) != null)
				{
					switch (reader.GetAttribute(AT_OPERATOR))
					{
						case OP_EQUAL:
							Operator = CriterionOperator.Equal;
							break;
						case OP_GREATER:
							Operator = CriterionOperator.Greater;
							break;
						case OP_GREATER_OR_EQUAL:
							Operator = CriterionOperator.GreaterOrEqual;
							break;
						case OP_LESSER:
							Operator = CriterionOperator.Lesser;
							break;
						case OP_LESSER_OR_EQUAL:
							Operator = CriterionOperator.LesserOrEqual;
							break;
						case OP_NONEQUAL:
							Operator = CriterionOperator.NonEqual;
							break;
					}
				}

				if (reader.GetAttribute(AT_SKIP) != null)
				{
					SkipIfInactive = reader.GetAttribute(AT_SKIP) == "true";
				}
			}
		}

		#endregion

		#region Write

        /// <summary>
        /// Adds attributes to an element the caller has already opened. Equal has no case, so no
        /// operator attribute is written for it. A channel adds an xsi:type of FunctionCriterion
        /// alongside the channel id, and a null Value is written as an empty string.
        /// </summary>
        internal void Write(XmlWriter writer)
        {
            if (Parameter != null)
            {
                writer.WriteAttributeString(AT_PARAM, Parameter.Id);
            }
            writer.WriteAttributeString(AT_VALUE, Value ?? "");
            if (Channel != null)
            {
                writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", "FunctionCriterion");
				writer.WriteAttributeString(AT_CHANNEL, Channel.Id);
            }
            switch (Operator)
            {
                case CriterionOperator.Greater:
                    writer.WriteAttributeString(AT_OPERATOR, OP_GREATER);
                    break;
                case CriterionOperator.GreaterOrEqual:
                    writer.WriteAttributeString(AT_OPERATOR, OP_GREATER_OR_EQUAL);
                    break;
                case CriterionOperator.Lesser:
                    writer.WriteAttributeString(AT_OPERATOR, OP_LESSER);
                    break;
                case CriterionOperator.LesserOrEqual:
                    writer.WriteAttributeString(AT_OPERATOR, OP_LESSER_OR_EQUAL);
                    break;
                case CriterionOperator.NonEqual:
                    writer.WriteAttributeString(AT_OPERATOR, OP_NONEQUAL);
                    break;
            }
            if (SkipIfInactive)
            {
                writer.WriteAttributeString(AT_SKIP, "true");
            }
        }
		
		#endregion
    }
}
