/*
 * Links a channel's Datapoint to an S-Mode identifier (Sid), validates both for binding, and
 * stores them as attributes of a datapoint element.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Library.Products.SMode
{
  public class SModeDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    private string sid;
    private const string AT_ID = "id";
    private const string AT_SID = "sid";
    #region IModelObject Members

    public Channel Channel { get; private set; }

    public Datapoint Datapoint { get; set; }

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes.
    /// </summary>
    public string Sid
    {
      get { return sid; }
      set
      {
        if (sid != value)
        {
          sid = value;
          OnPropertyChanged("Sid");
        }
      }
    }

    /// <summary>
    /// Requires Datapoint to be set, since the path is keyed by its Id.
    /// </summary>
    public string Path
    {
      get { return Channel.Path + "/smode/datapoint[" + Datapoint.Id + "]"; }
    }

    #endregion

    internal SModeDatapoint(Channel chan)
    {
      Channel = chan;
    }

    /// <summary>
    /// Shares the source's Datapoint object. Sid goes through its setter and may raise
    /// PropertyChanged.
    /// </summary>
    internal void Clone(SModeDatapoint source)
    {
      Sid = source.Sid;
      Datapoint = source.Datapoint;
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

    /// <summary>
    /// Only Datapoint and Sid are checked; any other name passes.
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        if (columnName == "Datapoint" && Datapoint == null)
        {
          return "S-Mode: The datapoint is mandatory";
        }
        if (columnName == "Sid" && string.IsNullOrWhiteSpace(Sid))
        {
          return "S-Mode: The ETS Id is mandatory";
        }
        return null;
      }
    }

    #endregion

    /// <summary>
    /// Disposes the reader it is given. Datapoint is null when the id is missing or matches nothing
    /// in datapoints, and Sid is null when absent.
    /// </summary>
    internal void Read(XmlReader reader, ICollection<Datapoint> datapoints)
    {
      using (reader)
      {
        reader.MoveToContent();
        Datapoint = datapoints.FirstOrDefault(i => i.Id == reader.GetAttribute(AT_ID));
        Sid = reader.GetAttribute(AT_SID);
      }
    }

    /// <summary>
    /// An unset Datapoint or a blank Sid is left out, so each reads back as null.
    /// </summary>
    internal void Write(XmlWriter writer, bool export)
    {
      if (Datapoint != null)
      {
        writer.WriteAttributeString(AT_ID, Datapoint.Id);
      }
      if (!string.IsNullOrWhiteSpace(Sid))
      {
        writer.WriteAttributeString(AT_SID, Sid);
      }
    }
  }
}
