/*
 * Keeps a world's objects in one of two forms, live ObjectBase instances or ObjectInfo records of
 * creation info and state, and converts lazily between them. Objects is XmlIgnore, so XML
 * serialization reads and writes ObjectInfos. Reading Objects afterwards rebuilds the instances
 * and drops the records.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine {
  [Serializable]
  public abstract class WorldLayoutBase {
    List<ObjectBase> _objects;
    List<ObjectInfo> _objectInfos;

    [XmlIgnore]
    public List<ObjectBase> Objects {
      get {
        // If neither form exists, the result is an empty list. Records that fail to build are
        // logged and skipped, so five records with one bad entry give four objects.
        if(_objects==null) {
          if(_objectInfos==null) {
            _objects= new List<ObjectBase>();
          } else {
            _objects= new List<ObjectBase>(_objectInfos.Count);
            foreach(ObjectInfo info in _objectInfos) {
              try {
                _objects.Add(info.CreateInstance());
              } catch(Exception e) {
                Tracer.WriteWarning("Failed to deserialize instance of {0} of type {1} (serialized type may be old/incompatible version): {2}",
                  info.CreationInfo!=null? info.CreationInfo.Name: "<unknown name>",
                  info.CreationInfo!=null && info.CreationInfo.TypeInfo!=null? info.CreationInfo.TypeInfo.TypeFullName: "<unknown type>", e);
              }
            }
            _objectInfos= null;
          }
        }
        return _objects;
      }
    }

    public List<ObjectInfo> ObjectInfos {
      get {
        // Built from the live objects only when no records exist; once built, the list is returned
        // as is on later calls. A State that is not an ObjectState makes the cast throw.
        if(_objectInfos==null && _objects!=null) {
          _objectInfos= new List<ObjectInfo>(_objects.Count);
          foreach(ObjectBase obj in _objects) {
            _objectInfos.Add(new ObjectInfo(obj.CreationInfo, (ObjectState)obj.State));
          }
        }
        return _objectInfos;
      }
      set {
        _objectInfos= value;
      }
    }

    public WorldLayoutBase() {}

    public WorldLayoutBase(List<ObjectBase> objects): this() {
      _objects= objects;
    }

    [Serializable]
    public class ObjectInfo {
      ObjectCreationInfo _creationInfo;
      ObjectState _state;

      public ObjectCreationInfo CreationInfo {
        get { return _creationInfo; }
        set { _creationInfo= value; }
      }

      public ObjectState State {
        get { return _state; }
        set { _state= value; }
      }

      public ObjectInfo() {}

      internal ObjectInfo(ObjectCreationInfo creationInfo, ObjectState state) {
        CreationInfo= creationInfo;
        State= state;
      }

      internal ObjectBase CreateInstance() {
        // A null CreationInfo or TypeInfo throws here, which the Objects getter catches and logs
        // as a warning.
        return (ObjectBase)CreationInfo.TypeInfo.CreateInstance(new object[] {CreationInfo, State});
      }
    }
  }
}
