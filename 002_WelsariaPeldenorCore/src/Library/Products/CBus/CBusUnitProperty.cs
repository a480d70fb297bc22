/*
 * Describes one C-Bus unit property of a product by name, size, default value and value type. It
 * validates these values for binding and stores them as XML attributes.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.CBus
{
  public class CBusUnitProperty : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    #region IModelObject Members

    internal const string GROUP_ADDRESS_PROP = "GroupAddress";
    internal const string APPPLICATION_PROP = "Application";
    private const string AT_NAME = "name";
    private const string AT_SIZE = "size";
    private const string AT_DEFAULT_VALUE = "defaultValue";
    private const string AT_TYPE = "type";

    public Product Product { get; }

    public string Name { get; set; }

    /// <summary>
    /// Size defaults to 1 and Type to Int until they are set or read.
    /// </summary>
    public int Size { get; set; } = 1;

    public string DefaultValue { get; set; }

    /// <summary>
    /// Int is 1 and Bool is 2. Write stores the name, and Read accepts either the name or the
    /// number.
    /// </summary>
    public enum CBusPropertyType
    {
      Int = 1,
      Bool
    };

    public CBusPropertyType Type { get; set; } = CBusPropertyType.Int;

    public string Path
    {
      get { return Product.Path + "/cbus/property[" + Name + "]"; }
    }

    #endregion

    public CBusUnitProperty(Product product)
    {
      Product = product;
    }

    internal void Clone(CBusUnitProperty source)
    {
      Name = source.Name;
      DefaultValue = source.DefaultValue;
      Size = source.Size;
      Type = source.Type;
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

    public string Error => "";

    /// <summary>
    /// The first matching arm wins, so a blank default value is reported only as missing, never as
    /// invalid for its type. A Bool default must be exactly "1" or "0", so "true" is rejected. An
    /// Int default must parse as an int, so "2147483648" fails.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
      "Name" when string.IsNullOrWhiteSpace(Name) => "The Property name is mandatory",
      "Size" when Size <= 0 => "The Size must be > 0",
      "DefaultValue" when string.IsNullOrWhiteSpace(DefaultValue) => "The Default value is mandatory",
      "DefaultValue" when Type == CBusPropertyType.Int && !int.TryParse(DefaultValue, out _) =>
          "Invalid Default value for Type Int",
      "DefaultValue" when Type == CBusPropertyType.Bool && DefaultValue != "1" && DefaultValue != "0" =>
          "Invalid Default value for Type Bool",
      _ => null,
    };

    #endregion

    /// <summary>
    /// Disposes the reader it is given. int.Parse and Enum.Parse throw when size or type is missing
    /// or malformed, and Enum.Parse is case-sensitive here.
    /// </summary>
    internal void Read(XmlReader reader)
    {
      using (reader)
      {
        reader.MoveToContent();
        Name = reader.GetAttribute(AT_NAME);
        Size = int.Parse(reader.GetAttribute(AT_SIZE));
        DefaultValue = reader.GetAttribute(AT_DEFAULT_VALUE);
        Type = (CBusPropertyType)Enum.Parse(typeof(CBusPropertyType), reader.GetAttribute(AT_TYPE));
      }
    }

    /// <summary>
    /// Writes all four attributes, with Size as a decimal string and Type by name.
    /// </summary>
    internal void Write(XmlWriter writer, bool export)
    {
      writer.WriteAttributeString(AT_NAME, Name);
      writer.WriteAttributeString(AT_SIZE, Size.ToString());
      writer.WriteAttributeString(AT_DEFAULT_VALUE, DefaultValue);
      writer.WriteAttributeString(AT_TYPE, Type.ToString());
    }
  }
}
