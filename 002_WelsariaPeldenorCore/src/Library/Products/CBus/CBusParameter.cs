/*
 * Holds one C-Bus setting, a property name and an index, linked to a Parameter and owned by a
 * model object such as a Product or a Channel. It reads and writes the setting as attributes of a
 * parameter element.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.CBus
{
  public class CBusParameter : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    #region IModelObject Members

    private const string AT_ID = "id";
    private const string AT_PROPERTY_NAME = "propertyName";
    private const string AT_INDEX = "index";

    public IModelObject ProductOrChannel { get; }

    public Parameter Parameter { get; set; }

    public string PropertyName { get; set; }

    public int Index { get; set; }

    /// <summary>
    /// Requires Parameter to be set, since the path is keyed by its Id.
    /// </summary>
    public string Path
    {
      get { return ProductOrChannel.Path + "/cbus/param[" + Parameter.Id + "]"; }
    }

    #endregion

    public CBusParameter(IModelObject productOrChannel)
    {
      ProductOrChannel = productOrChannel;
    }

    /// <summary>
    /// For a Product owner, the parameter is looked up by id in that product's own list and becomes
    /// null when it is absent. For any other owner, the source's Parameter object is shared.
    /// </summary>
    internal void Clone(CBusParameter source)
    {
      PropertyName = source.PropertyName;
      Index = source.Index;
      if (ProductOrChannel is Product product)
      {
        Parameter = product.Parameters.FirstOrDefault(i => i.Id == source.Parameter.Id);
      }
      else
      {
        Parameter = source.Parameter;
      }
    }

    #region IProductVisitable Members

    public void Accept(IProductVisitor visitor)
    {
      visitor.Visit(this);
    }

    #endregion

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
          return "C-Bus: The parameter is mandatory";
        }
        return null;
      }
    }

    #endregion

    /// <summary>
    /// Disposes the reader it is given. Parameter is null when the id attribute is missing or
    /// unmatched, and int.Parse throws when index is absent or not an integer.
    /// </summary>
    internal void Read(XmlReader reader, ICollection<Parameter> parameters)
    {
      using (reader)
      {
        reader.MoveToContent();
        Parameter = parameters.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
        PropertyName = reader.GetAttribute(AT_PROPERTY_NAME);
        Index = int.Parse(reader.GetAttribute(AT_INDEX));
      }
    }

    internal void Write(XmlWriter writer, bool export)
    {
      // The index is always written, even 0.
      writer.WriteAttributeString(AT_ID, Parameter?.Id);
      // A blank PropertyName is left out, so it reads back as null.
      if (!string.IsNullOrWhiteSpace(PropertyName))
      {
        writer.WriteAttributeString(AT_PROPERTY_NAME, PropertyName);
      }
      writer.WriteAttributeString(AT_INDEX, Index.ToString());
    }
  }
}
