using NLog;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Products;
using System;
using System.Diagnostics;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
  /// <summary>
  /// One class serves parameters of bus functions, bus devices and power devices. ParentType
  /// chooses the table, the parent id column and the product lookup.
  /// </summary>
  [DebuggerDisplay("{Id} - {Definition.Id}")]
  public class BusParameter : IDatabaseObjectWithIntId
  {
    private IDatabaseObjectWithIntId m_parent;
    private ProductParameter m_productParameter;

    public int Id { get; private set; }

    /// <summary>
    /// Example: Id 12 gives "12D" for a device parent and "12F" for any other parent, power devices
    /// included.
    /// </summary>
    public string InstKey => Id + (ParentType == typeof(BusDevice) ? "D" : "F");

    /// <summary>
    /// Specifies if the parent is a device or function, both of which map to BusDevice/BusFunction class.
    /// </summary>
    internal Type ParentType { get; private set; }

    public int ParentId { get; internal set; }

    /// <summary>
    /// Gets the parent instance this parameter belongs to. This can be a BusFunction or a BusDevice.
    /// Relies on the value of ParentType, so it must be existent.
    /// </summary>
    public IDatabaseObjectWithIntId Parent
    {
      get
      {
        if (m_parent == null)
        {
          // The parent is built by reflection, so ParentType needs a public parameterless
          // constructor; without one GetConstructor returns null and Invoke throws. The debugger
          // notification lets this getter be evaluated in a watch window.
          Debugger.NotifyOfCrossThreadDependency();
          m_parent = (IDatabaseObjectWithIntId)ParentType.GetConstructor(Type.EmptyTypes).Invoke(null);
          m_parent.LoadFromId(ParentId);
        }
        return m_parent;
      }
      internal set
      {
        m_parent = value;
        ParentId = m_parent.Id;
      }
    }

    public string Value { get; internal set; }

    internal ProductParameter ProductParameter
    {
      set
      {
        // Assigning a product parameter resets Value to the definition's default.
        m_productParameter = value;
        Value = m_productParameter.Def.DefaultValue;
      }
      get
      {
        // The dictionary indexer throws KeyNotFoundException when the product lacks the key. Any
        // other parent type leaves the value null.
        if (m_productParameter == null)
        {
          if (ParentType == typeof(BusFunction))
          {
            var f = Parent as BusFunction;
            var d = f.Device as BusDevice;
            m_productParameter = d.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, f.Channel.Id)];
          }
          else if (ParentType == typeof(BusDevice))
          {
            var d = Parent as BusDevice;
            m_productParameter = d.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, null)];
          }
          else if (ParentType == typeof(PowerDevice))
          {
            var d = Parent as PowerDevice;
            m_productParameter = d.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, d.Channel.Id)];
          }
        }

        return m_productParameter;
      }
    }

    public Parameter Definition => ProductParameter.Def;

    public bool IsActive { get; internal set; }

    internal string DefinitionId { get; set; }

    /// <summary>
    /// Suffix of the function parameters whose value a controller routes to a Modbus device
    /// (the "&lt;datapoint&gt;-value-send-delta" of ControllerConfigurator.GetModbusDevices).
    /// </summary>
    internal const string ROUTED_PARAMETER_SUFFIX = "-value-send-delta";

    /// <summary>
    /// True when the value is part of what a controller routes for the device: a function
    /// parameter named after a datapoint with the "-value-send-delta" suffix, which becomes the
    /// ValueDelta of a Modbus mapping. Changing it makes the device's communication
    /// configuration out of date.
    /// </summary>
    internal bool IsRoutable()
    {
      return ParentType == typeof(BusFunction)
        && DefinitionId != null
        && DefinitionId.EndsWith(ROUTED_PARAMETER_SUFFIX, StringComparison.Ordinal);
    }

    public BusParameter(Type parentType)
    {
      ParentType = parentType;
    }

    public void Load(Recordset rs)
    {
      Id = rs.Int("PRM_ID", 0);
      Value = rs.String("PRM_VALUE");
      if (ParentType == typeof(BusDevice))
      {
        ParentId = rs.Int("DEV_ID", 0);
      }
      else
      {
        ParentId = rs.Int("FN_ID", 0);
      }
      IsActive = rs.Bool("PRM_ACTIVE", false);
      DefinitionId = rs.String("PRMD_ID");
    }

    public void LoadFromId(int id)
    {
      using (var rs = DB.Db.Forward($"select * from {GetTableName()} where PRM_ID = {id}", true))
      {
        Load(rs);
      }
    }

    public void Save()
    {
      using (var rs = DB.Db.Insert($"select * from {GetTableName()} where PRM_ID = {Id}", "PRM_ID"))
      {
        if (rs.EOF)
        {
          //new record
          rs.AddNew();
          // The parent and definition are written only on insert and are not moved on later saves.
          if (ParentType == typeof(BusDevice))
          {
            rs["DEV_ID"] = ParentId;
          }
          else
          {
            rs["FN_ID"] = ParentId;
          }
          rs["PRMD_ID"] = Definition.Id;
        }
        rs["PRM_VALUE"] = Value;
        rs["PRM_ACTIVE"] = IsActive;
        rs.Update();
        Id = rs.Int("PRM_ID", 0);
      }
    }

    public void Delete()
    {
      DB.Db.Exec($"delete from {GetTableName()} where PRM_ID = {Id}");
    }

    private string GetTableName()
    {
      if (ParentType == typeof(BusFunction))
      {
        return "BUS_FUNCTION_PARAM";
      }
      else if (ParentType == typeof(BusDevice))
      {
        return "BUS_DEVICE_PARAM";
      }
      // Every parent type other than BusFunction and BusDevice maps here.
      return "POWER_DEVICE_PARAM";
    }

    public string GetValueLabel()
    {
      // List types return the localized label of the matching item, or null when no item matches.
      // Other types return the raw value.
      if (Definition.Type?.Type == ParameterTypeType.List)
      {
        var item = Definition.Type.ListParameter.Items.FirstOrDefault(li => li.Value == this.Value);
        if (item != null)
        {
          return LocalizationManager.Label(item);
        }
      }
      else
      {
        return Value;
      }
      return null;
    }
  }
}
