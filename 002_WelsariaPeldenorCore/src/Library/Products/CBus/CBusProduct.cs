/*
 * Holds a product's C-Bus data and stores it as XML: a unit type, one settings entry per
 * configurable parameter, and a list of unit properties. The parameter entries follow the
 * product's parameter collection through a change handler that the public constructor subscribes.
 * Read sets the unit type, updates entries that already exist and appends properties, so the
 * parameter entries must be in place before loading.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.CBus
{
  public class CBusProduct : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    public const string EXT_TYPE = "CBusProductExtension";

    private const string AT_UNIT_TYPE = "unitType";

    private const string EL_PARAMETER = "parameter";
    private const string EL_PROPERTIES = "properties";

    public string UnitType { get; set; }

    public Product Product { get; }

    public ObservableCollection<CBusParameter> Parameters { get; } = new ObservableCollection<CBusParameter>();

    public ObservableCollection<CBusUnitProperty> Properties { get; } = new ObservableCollection<CBusUnitProperty>();

    public string Path => Product.Path + "/cbus";

    protected string ExtensionType => EXT_TYPE;

    /// <summary>
    /// Leaves Product null, but Path and the validation indexer both need Product set.
    /// </summary>
    internal CBusProduct()
    {
    }

    public CBusProduct(Product prod) : this()
    {
      Product = prod;
      Product.Parameters.CollectionChanged += ProductParameters_CollectionChanged;
    }

    /// <summary>
    /// The source must be a CBusProduct. Parameter entries are rebuilt against this Product, so
    /// each points at this product's Parameter with the same id, or at null when there is none.
    /// Properties are copied value by value.
    /// </summary>
    public void Clone(IExtension source)
    {
      var src = source as CBusProduct;
      UnitType = src.UnitType;
      foreach (var par in src.Parameters)
      {
        var cbusParam = new CBusParameter(Product);
        Parameters.Add(cbusParam);
        cbusParam.Clone(par);
      }
      foreach (var prop in src.Properties)
      {
        var cbusProp = new CBusUnitProperty(Product);
        Properties.Add(cbusProp);
        cbusProp.Clone(prop);
      }
    }

    /// <summary>
    /// An added parameter gets an entry only when IsConfigurable is set, and a removed one drops
    /// its entry if there is one. Other actions are ignored.
    /// </summary>
    private void ProductParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          foreach (Parameter param in e.NewItems)
          {
            if (param.IsConfigurable)
            {
              var cbusParam = new CBusParameter(Product) { Parameter = param };
              Parameters.Add(cbusParam);
            }
          }
          break;
        case NotifyCollectionChangedAction.Remove:
          foreach (Parameter param in e.OldItems)
          {
            var cbusParam = Parameters.FirstOrDefault(p => p.Parameter == param);
            if (cbusParam != null)
            {
              Parameters.Remove(cbusParam);
            }
          }
          break;
      }
    }

    #region IProductVisitable Members

    /// <summary>
    /// Parameters are visited before properties, and neither is visited when Visit returns false
    /// for the product.
    /// </summary>
    public void Accept(IProductVisitor visitor)
    {
      if (visitor.Visit(this))
      {
        foreach (CBusParameter par in Parameters)
        {
          par.Accept(visitor);
        }
        foreach (var prop in Properties)
        {
          prop.Accept(visitor);
        }
      }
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

    public string this[string columnName]
    {
      get
      {
        // A product tagged "dummy" never reports a missing unit type; otherwise a blank UnitType
        // is an error.
        if (!Product.HasTag("dummy") && columnName == "UnitType" && string.IsNullOrWhiteSpace(UnitType))
        {
          return "CBus: The Unit type is mandatory";
        }
        return null;
      }
    }

    #endregion

    /// <summary>
    /// Disposes the reader it is given. unitType is read from the root element and becomes null
    /// when absent.
    /// </summary>
    internal void Read(XmlReader reader, ICollection<Parameter> parameters)
    {
      using (reader)
      {
        reader.MoveToContent();
        UnitType = reader.GetAttribute(AT_UNIT_TYPE);
        while (reader.Read())
        {
          if (reader.IsStartElement())
          {
            switch (reader.LocalName)
            {
              case EL_PARAMETER:
                var prm = new CBusParameter(Product);
                prm.Read(reader.ReadSubtree(), parameters);
                if (prm.Parameter != null)
                {
                  // First throws if no entry has this id, so the entry must exist already.
                  var cbusParam = Parameters.First(p => p.Parameter.Id == prm.Parameter.Id);
                  cbusParam.PropertyName = prm.PropertyName;
                  cbusParam.Index = prm.Index;
                }
                break;
              case EL_PROPERTIES:
                var cbusProp = new CBusUnitProperty(Product);
                cbusProp.Read(reader.ReadSubtree());
                // Properties are appended without clearing, so reading into a filled product adds
                // to the existing list.
                Properties.Add(cbusProp);
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Output order is xsi:type, then unitType if it is not blank, then the parameter elements,
    /// then one properties element per unit property.
    /// </summary>
    public void Write(XmlWriter writer, bool export)
    {
      writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);
      if (!string.IsNullOrWhiteSpace(UnitType))
      {
        writer.WriteAttributeString(AT_UNIT_TYPE, UnitType);
      }
      foreach (var par in Parameters)
      {
        writer.WriteStartElement(EL_PARAMETER);
        par.Write(writer, export);
        writer.WriteEndElement();
      }
      foreach (var prop in Properties)
      {
        writer.WriteStartElement(EL_PROPERTIES);
        prop.Write(writer, export);
        writer.WriteEndElement();
      }
    }

    public void WriteCatalog(XmlWriter writer)
    {
      writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", ExtensionType);
    }
  }
}
