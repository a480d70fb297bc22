/*
 * Provides the shared base for projectiles, whose AI and damage composition are built lazily by
 * subclass factories. The owner's ID and name are kept so the owner is never hit and can be named
 * in the hit message. Each collision check copies the world's object IDs under the world lock. For
 * each eligible object it runs a quick distance test and then a ray cast against that object's
 * mesh in its local space. On a hit, the projectile moves to the hit point, spawns an explosion,
 * becomes extinct and damages the target. It then throws CollisionException to end the move.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    public abstract class ProjectileBase : SmartObjectBase
    {
        private AIBase _ai;

        internal TypeInfo AITypeInfo;
        internal Guid OwnerID;
        internal String OwnerName;

        /// <summary>
        /// Subclasses supply these factories. They run on first access to AI and DamageComposition,
        /// and each result is cached.
        /// </summary>
        internal abstract ProjectileAIBase CreateAI();
        internal abstract DamageComposition CreateDamageComposition();
        
        internal sealed override AIBase AI
        {
            get
            {
                if (_ai == null)
                {
                    _ai = CreateAI();
                }

                return _ai;
            }

            set { _ai = value; }
        }

        internal ProjectileNavigation Nav
        {
            get { return (ProjectileNavigation)NavigationBase; }
        }

        internal override ObjectMeshSides CollisionPointSides
        {
            get { return ObjectMeshSides.None; }
        }

        private ObjectCreationInfo _creationInfo;

        public override ObjectCreationInfo CreationInfo
        {
            get
            {
                if (_creationInfo == null)
                {
                    _creationInfo = new ProjectileCreationInfo(this);
                }

                return _creationInfo;
            }
        }

        private DamageComposition _damageComposition;

        internal DamageComposition DamageComposition
        {
            get
            {
                if (_damageComposition == null)
                {
                    _damageComposition = CreateDamageComposition();
                }

                return _damageComposition;
            }
        }

        /// <summary>
        /// The owner's ID excludes the owner from collision checks, and the owner's name is used in
        /// the hit broadcast.
        /// </summary>
        internal ProjectileBase(string meshFileNamePattern, string textureFileNamePattern,
            string name, BotBase owner)
            : base(meshFileNamePattern, textureFileNamePattern, name, Vector.Origin, 0)
        {
            OwnerID = owner.ObjectID;
            OwnerName = owner.Name;

            ObjectType = ScannedObjectType.WeaponProjectile;

            // The state starts at the origin with heading 0, the same values passed to the base
            // constructor.
            State = new ProjectileState(ObjectID, Vector.Origin, 0);
        }
        
        public ProjectileBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }

        internal override void InitFromCreationInfo(ObjectCreationInfo creationInfo)
        {
            base.InitFromCreationInfo(creationInfo);

            ProjectileCreationInfo pci = (ProjectileCreationInfo)creationInfo;

            AITypeInfo = pci.AITypeInfo;
            OwnerID = pci.OwnerID;
            OwnerName = pci.OwnerName;
        }

        internal override NavigationBase CreateNav()
        {
            // MoveStep also widens the quick distance test in CheckProjectileCollision.
            return new ProjectileNavigation(this)
            {
                DurationOfMovePerUnit = 200.0f,
                MoveStep = 2.0f,
            };
        }

        /// <summary>
        /// A reused buffer of IDs lets the collision checks run without holding the world lock.
        /// </summary>
        private List<Guid> _worldObjectIDs = new List<Guid>();
        
        internal override void CheckForCollision(IObjectState proposedState)
        {
            Game.RefreshLocalState();

            if (!Loaded)
            {
                return;
            }

            _hitObject = null;
            _hitObjectIntersectDist = -1.0f;

            // Get all our game objects.  These may include this one.
            Game.AcquireWorldLock(false);
            try
            {
                _worldObjectIDs.Clear();
                _worldObjectIDs.AddRange(Game.World.Objects.Keys);
            }
            finally
            {
                Game.ReleaseWorldLock(false);
            }

            foreach (Guid gameObjID in _worldObjectIDs)
            {
                ObjectBase otherObj;
                if (!Game.World.Objects.TryGetValue(gameObjID, out otherObj))
                {
                    continue;
                }

                // Skips this projectile, its owner, explosions and any object that is not loaded.
                if (ReferenceEquals(this, otherObj) ||
                    otherObj.ObjectID == OwnerID ||
                    otherObj is ExplosionBase ||
                    !otherObj.Loaded)
                {
                    continue;
                }

                CheckProjectileCollision(proposedState, otherObj);
            }

            if (_hitObject != null)
            {
                // Moved to the hit point first so Explode spawns the explosion at the impact
                // position.
                State.Position = new Vector(_hitPoint);

                Explode();
                MakeExtinct();

                RespondToCollision(_hitObject, Microsoft.DirectX.Vector3.Empty, Microsoft.DirectX.Vector3.Empty, false);

                // Throwing tells the caller that the proposed move ended in a collision. The
                // projectile has already exploded and applied its damage by then.
                throw new CollisionException(String.Format("{0} hit {1}.", Name, _hitObject));
            }
        }

        internal override bool WouldCollide(IObjectState otherObjProposedState, ObjectBase otherObj, out bool handled)
        {
            // Reports no collision when another object moves into the projectile. Hits are found
            // only by the projectile's own CheckForCollision.
            handled = true;

            // This handles the situation where the projectile is entirely contained
            // in another object when at both the current and proposed position.
            return false;
        }

        private ObjectBase _hitObject;
        private float _hitObjectIntersectDist;
        private Microsoft.DirectX.Vector3 _hitPoint;

        private void CheckProjectileCollision(IObjectState proposedState, ObjectBase otherObj)
        {
            Microsoft.DirectX.Vector3 otherCenter = otherObj.GetCenter();
            Vector projectilePos = proposedState.Position;
            Microsoft.DirectX.Vector3 thisToCenterVec =
                    otherCenter - projectilePos.Vector3;
            float dist = thisToCenterVec.Length();
            // A quick test: the projectile must be within the other object's radius plus one move
            // step. For example, with radius 10 and MoveStep 2 it must be closer than 12.
            if (dist < otherObj.MeshInfo.Radius + Nav.MoveStep)
            {
                Microsoft.DirectX.Matrix otherObjTransformedMatrixInverted = 
                    Microsoft.DirectX.Matrix.Invert(otherObj.TransformedMatrix);

                Microsoft.DirectX.Vector3 projPosInOtherObjLocalSpace = proposedState.Position.Vector3;
                Microsoft.DirectX.Vector3 projPosInOtherObjLocalSpaceOld = LastState.Position.Vector3;

                // Both positions are moved into the other object's local space, because
                // Mesh.Intersect tests a ray in mesh coordinates.
                projPosInOtherObjLocalSpace.TransformCoordinate(otherObjTransformedMatrixInverted);
                projPosInOtherObjLocalSpaceOld.TransformCoordinate(otherObjTransformedMatrixInverted);

                // The ray direction is the move from the last position to the proposed one, so its
                // length is the step length.
                Microsoft.DirectX.Vector3 projDir =
                    projPosInOtherObjLocalSpace - projPosInOtherObjLocalSpaceOld;

                Microsoft.DirectX.Direct3D.IntersectInformation hitInfo;
                if (otherObj.MeshInfo.Mesh.Intersect(projPosInOtherObjLocalSpace, projDir, out hitInfo))
                {
                    float rayLen = projDir.Length();
                    // hitInfo.Dist scales projDir, so intersectLen equals Dist times rayLen. For
                    // example, with a step length of 2 and Dist 0.5, intersectLen is 1, which is
                    // below 2, so the hit is accepted.
                    Microsoft.DirectX.Vector3 intersectVec = projDir * hitInfo.Dist;
                    float intersectLen = intersectVec.Length();

                    // The distance starts at -1, so the first accepted hit is always taken. A
                    // later object replaces it only when its intersection distance is larger.
                    if (intersectLen < rayLen && intersectLen > _hitObjectIntersectDist)
                    {
                        _hitObject = otherObj;
                        _hitObjectIntersectDist = intersectLen;
                        _hitPoint = otherObj.MeshInfo.GetIntersectPoint(hitInfo);
                        // The hit point comes back in mesh space and is moved to world space with
                        // the object's transform.
                        _hitPoint.TransformCoordinate(otherObj.TransformedMatrix);
                    }
                }

                // Yield to other threads.
                Thread.Sleep(0);

            } // IF we're close to the other object we're checking.
        }

        protected override bool RespondToCollision(ObjectBase otherObj, Microsoft.DirectX.Vector3 thisPoint, Microsoft.DirectX.Vector3 otherPoint, bool respondAtOtherPoint)
        {
            // The target's state is locked while the damage is applied, and finally always unlocks
            // it.
            otherObj.LockState(true);
            try
            {
                DamageComposition.Update(otherObj is BotBase);

                otherObj.ReceiveDamage(DamageComposition);
            }
            finally
            {
                otherObj.UnlockState();
            }

            if (otherObj is BotBase)
            {
                Game.AddBroadcastItem(new ActivityItem(
                    String.Format("{0} hit {1} for {2} units damage.", OwnerName, otherObj.Name, DamageComposition.TotalUnits)));
            }

            return false;
        }

        internal override void ReceiveDamage(DamageComposition damage)
        {
            // When this projectile is hit, any body damage makes it extinct.
            damage.Update(false);

            if (damage.BodyUnits != 0)
            {
                MakeExtinct();
            }
        }

        internal void Explode()
        {
            // The explosion is created at the projectile's current position and heading, and its
            // Game is set before it is added to the world.
            ExplosionBase e = new ProjectileExplosion(State.Position, State.Heading);
            e.Game = Game;
            Game.AddWorldObject(e);
        }
    }
}
