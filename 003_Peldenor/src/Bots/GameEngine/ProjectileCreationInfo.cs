/*
 * Extends the base object creation data with a projectile's AI type, owner ID and owner name, all
 * held in serializable fields.
 */
using System;
using Microsoft.DirectX;

namespace Peldenor.Bots.GameEngine
{

    [Serializable]
    internal class ProjectileCreationInfo : ObjectCreationInfo
    {
        public TypeInfo AITypeInfo;
        public Guid OwnerID;
        public string OwnerName;

        public ProjectileCreationInfo() { }

        public ProjectileCreationInfo(ProjectileBase projectile)
            : base(projectile)
        {
            AITypeInfo = projectile.AITypeInfo;
            OwnerID = projectile.OwnerID;
            OwnerName = projectile.OwnerName;
        }
    }

}
