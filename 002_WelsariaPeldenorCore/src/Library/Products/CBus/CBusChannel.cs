/*
 * Keeps a C-Bus settings entry for each parameter of a channel's type and stores the entries as
 * XML. When the channel's Type changes, the current entries are cached under the old type and the
 * list is rebuilt for the new type. Cached entries are reused, so switching back restores them.
 * The current type's parameter collection is watched so that adds and removes are mirrored. Read
 * only updates entries that already exist, so the list must be built from the type before loading,
 * and CleanUp detaches both event subscriptions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Products.CBus
{
  public class CBusChannel : IExtension, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IProductVisitable
  {
    public const string EXT_TYPE = "CBusChannelExtension";

    /// <summary>
    /// Entries saved per channel type when that type is switched away, keyed by the type object, so
    /// a later switch back reuses the same CBusParameter objects with their PropertyName and Index.
    /// </summary>
    private Dictionary<ChannelType, List<CBusParameter>> oldTypeParameters;
    public Channel Channel { get; }

    public ObservableCollection<CBusParameter> Parameters { get; } = new ObservableCollection<CBusParameter>();

    public string Path => Channel.Path + "/cbus";

    #region Element and attribute names

    private const string EL_PARAMETER = "parameter";

    #endregion

    public CBusChannel(Channel chan)
    {
      Channel = chan;
      oldTypeParameters = new Dictionary<ChannelType, List<CBusParameter>>();
      // The parameter list is rebuilt whenever Type is set. If the type is already known (a clone,
      // whose list Clone fills), the type's parameter list is followed directly.
      Channel.PropertyChanged += Channel_PropertyChanged;
      if (Channel.Type != null)
      {
        Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
      }
    }

    /// <summary>
    /// Acts only when Type changes to a non-null type; setting Type to null leaves the list alone.
    /// Example: switching A to B to A caches A's entries, builds B's, then caches B's and brings
    /// A's back.
    /// </summary>
    private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "Type" && Channel.Type != null)
      {
        if (Channel.OldType != null)
        {
          Channel.OldType.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
          // A copy is stored because Parameters is cleared and refilled just below.
          oldTypeParameters[Channel.OldType] = new List<CBusParameter>(Parameters);
        }
        // On a miss cbusParams stays null, and the ?. below then yields null, so every entry is
        // created fresh.
        oldTypeParameters.TryGetValue(Channel.Type, out var cbusParams);
        Parameters.Clear();
        foreach (var param in Channel.Type.Parameters)
        {
          // Matched by reference to the type's Parameter object, so the rebuilt list follows the
          // type's parameter order.
          var cbusParam = cbusParams?.FirstOrDefault(p => p.Parameter == param);
          if (cbusParam != null)
          {
            Parameters.Add(cbusParam);
          }
          else
          {
            // A new entry takes the channel's order less one: a channel with Order 3 gets Index 2.
            Parameters.Add(new CBusParameter(Channel) { Parameter = param, Index = Channel.Order - 1 });
          }
        }
        Channel.Type.Parameters.CollectionChanged += ChannelParameters_CollectionChanged;
      }
    }

    /// <summary>
    /// Mirrors edits to the current type's parameter list. An added parameter gets an entry only
    /// when IsConfigurable is set, with Index left at 0. A removed parameter drops its entry if
    /// there is one. Other actions such as Reset are ignored.
    /// </summary>
    private void ChannelParameters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
          foreach (Parameter param in e.NewItems)
          {
            if (param.IsConfigurable)
            {
              var cbusParam = new CBusParameter(Channel) { Parameter = param };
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

    /// <summary>
    /// The source must be a CBusChannel, and the copies keep its order. Each entry is added to
    /// Parameters before it is filled in.
    /// </summary>
    public void Clone(IExtension source)
    {
      var src = source as CBusChannel;
      foreach (var par in src.Parameters)
      {
        var cbusParam = new CBusParameter(Channel);
        Parameters.Add(cbusParam);
        cbusParam.Clone(par);
        // Set after Clone so that the index comes from this channel's Order and not from the
        // source entry.
        cbusParam.Index = Channel.Order - 1;
      }
    }

    public void Accept(IProductVisitor visitor)
    {
      if (visitor.Visit(this))
      {
        foreach (CBusParameter par in Parameters)
        {
          par.Accept(visitor);
        }
      }
    }

    /// <summary>
    /// Call when the extension is dropped, so that the channel and its type no longer reach this
    /// object through event handlers.
    /// </summary>
    public void CleanUp()
    {
      Channel.PropertyChanged -= Channel_PropertyChanged;
      if (Channel.Type != null)
      {
        Channel.Type.Parameters.CollectionChanged -= ChannelParameters_CollectionChanged;
      }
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
      get { return null; }
    }

    #endregion

    /// <summary>
    /// Disposes the reader it is given. Each parameter element is parsed into a temporary entry,
    /// and when its id resolves in parameters only PropertyName and Index are copied onto the
    /// existing entry. Elements with an unknown id are skipped.
    /// </summary>
    internal void Read(XmlReader reader, ObservableCollection<Parameter> parameters)
    {
      using (reader)
      {
        while (reader.Read())
        {
          if (reader.IsStartElement())
          {
            switch (reader.LocalName)
            {
              case EL_PARAMETER:
                var prm = new CBusParameter(Channel);
                prm.Read(reader.ReadSubtree(), parameters);
                if (prm.Parameter != null)
                {
                  // First throws if no existing entry has this id, so the entry must already be in
                  // Parameters.
                  var cbusParam = Parameters.First(p => p.Parameter.Id == prm.Parameter.Id);
                  cbusParam.PropertyName = prm.PropertyName;
                  cbusParam.Index = prm.Index;
                }
                break;
            }
          }
        }
      }
    }

    public void Write(XmlWriter writer, bool export)
    {
      writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
      foreach (var par in Parameters)
      {
        writer.WriteStartElement(EL_PARAMETER);
        par.Write(writer, export);
        writer.WriteEndElement();
      }
    }

    public void WriteCatalog(XmlWriter writer)
    {
      writer.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", EXT_TYPE);
    }
  }
}
