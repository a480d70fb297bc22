using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// What is needed to re-create an object on another connection or from a saved world: its
    /// type (built by reflection with the object's state) and the values its constructor does not
    /// take from the state. CreationInfoID goes up whenever these values change.
    /// </summary>
    [Serializable]
    public class ObjectCreationInfo
    {
        public Guid ObjectID;
        public int CreationInfoID;
        public string Name;
        public string MeshFileNamePattern;
        public string TextureFileNamePattern;
        public bool HasShadow;
        public ScannedObjectType ObjectType;
        public TypeInfo TypeInfo;

        public ObjectCreationInfo() { }

        public ObjectCreationInfo(ObjectBase obj)
        {
            ObjectID = obj.ObjectID;
            CreationInfoID = obj.State.CreationInfoID;
            Name = obj.Name;
            MeshFileNamePattern = obj.MeshFileNamePattern;
            TextureFileNamePattern = obj.TextureFileNamePattern;
            HasShadow = obj.HasShadow;
            ObjectType = obj.ObjectType;
            TypeInfo = new TypeInfo(obj.GetType());
        }
    }
}
