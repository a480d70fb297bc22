/*
 * Ties a Parameter of its owning model object to an S-Mode identifier, with an optional order and
 * a dummy flag, and stores these as XML attributes. A Sid in the full "M-" form is shortened by
 * GetStrippedSid on assignment. Because set, cloned and read values all go through the setter, the
 * stored Sid holds only the part after the second underscore.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
  public class SModeParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    #region IModelObject Members

    private string sid;
    private int? order;
    private bool dummy;

    private const string AT_ID = "id";
    private const string AT_SID = "sid";
    private const string AT_ORDER = "order";
    private const string AT_DUMMY = "dummy";

    public IModelObject ProductOrChannel { get; private set; }

    public Parameter Parameter { get; set; }

    public string Sid
    {
      get { return sid; }
      set
      {
        if (sid != value)
        {
          // The change test uses the raw value, so assigning an "M-" value that strips to the
          // current Sid still raises PropertyChanged.
          sid = value?.StartsWith("M-") == true ? GetStrippedSid(value) : value;
          OnPropertyChanged("Sid");
        }
      }
    }

    public int? Order
    {
      get { return order; }
      set
      {
        if (order != value)
        {
          order = value;
          OnPropertyChanged("Order");
        }
      }
    }

    public bool IsDummy
    {
      get { return dummy; }
      set
      {
        if (dummy != value)
        {
          dummy = value;
          OnPropertyChanged("IsDummy");
        }
      }
    }

    public string Path
    {
      get { return ProductOrChannel.Path + "/smode/param[" + Parameter.Id + "]"; }
    }

    #endregion

    public SModeParameter(IModelObject productOrChannel)
    {
      ProductOrChannel = productOrChannel;
    }

    internal void Clone(SModeParameter source)
    {
      Sid = source.Sid;
      // For a Product owner, the parameter is looked up by id in that product's own list and is
      // null when absent. Otherwise the source's Parameter object is shared.
      if (ProductOrChannel is Product product)
      {
        Parameter = product.Parameters.FirstOrDefault(i => i.Id == source.Parameter.Id);
      }
      else
      {
        Parameter = source.Parameter;
      }
      Order = source.Order;
      IsDummy = source.IsDummy;
    }

    #region IProductVisitable Members

    public void Accept(IProductVisitor visitor)
    {
      visitor.Visit(this);
    }

    #endregion

    /// <summary>
    /// Splits on '_' and drops the first two tokens, so "M-1_A-2_P-3_4" gives "P-3_4". Returns null
    /// when there are fewer than three tokens or the value does not start with "M-", so "M-1_A-2"
    /// becomes a null Sid.
    /// </summary>
    internal static string GetStrippedSid(string paramId)
    {
      var tokens = paramId?.Split('_');
      return tokens?.Length > 2 && paramId.StartsWith("M-") ? string.Join("_", tokens.Skip(2)) : null;
    }

    #region INotifyPropertyChanged Members

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #endregion

    #region IDataErrorInfo Members

    public string Error
    {
      get { return ""; }
    }

    public string this[string columnName]
    {
      get
      {
        if (columnName == "Parameter" && Parameter == null)
        {
          return "S-Mode: The parameter is mandatory";
        }
        if (columnName == "Sid" && string.IsNullOrWhiteSpace(Sid))
        {
          return "S-Mode: The ETS Id is mandatory";
        }
        return null;
      }
    }

    #endregion

    internal void Read(XmlReader reader, ICollection<Parameter> parameters)
    {
      using (reader)
      {
        reader.MoveToContent();
        Parameter = parameters.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
        Sid = reader.GetAttribute(AT_SID);
        // The order attribute is optional, and a non-integer value makes int.Parse throw.
        if (reader.GetAttribute(AT_ORDER) != null)
        {
          Order = int.Parse(reader.GetAttribute(AT_ORDER));
        }
        else
        {
          Order = null;
        }
        // Only the exact text "true" sets the flag.
        IsDummy = reader.GetAttribute(AT_DUMMY) == "true";
      }
    }

    internal void Write(XmlWriter writer, bool export)
    {
      if (Parameter != null)
      {
        writer.WriteAttributeString(AT_ID, Parameter.Id);
      }
      if (!string.IsNullOrWhiteSpace(Sid))
      {
        writer.WriteAttributeString(AT_SID, Sid);
      }
      // A null, zero or negative Order is left out (null > 0 is false) and reads back as null.
      // Order 3 is written as "3".
      if (Order > 0)
      {
        writer.WriteAttributeString(AT_ORDER, Order.ToString());
      }
      if (IsDummy)
      {
        writer.WriteAttributeString(AT_DUMMY, "true");
      }
    }
  }
}
