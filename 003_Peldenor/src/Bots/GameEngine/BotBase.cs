/*
 * Defines CommItem, which pairs an object ID with a Transmission, and BotBase, the shared base for
 * bots. A bot's AI is created lazily in a separate AppDomain that grants only execution permission
 * and gives the executing Bots assembly full trust. An assembly-resolve handler on the current
 * domain feeds the AI assembly to that process and records any error for the getter's exception.
 * BotBase also builds the Weapons and Communications subsystems, adds incoming damage to
 * per-subsystem percentages, removes itself from the world under the world lock and sorts bots by
 * team name and then by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

using Peldenor.Bots.AI;
using Peldenor.Bots.Controls;
using Peldenor.Core.Diagnostics;
using AssemblyManager = Peldenor.Core.Reflection.AssemblyManager;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// As a serializable type that is not marshalled by reference, CommItem is copied by value when
    /// it crosses an AppDomain boundary.
    /// </summary>
    [Serializable]
    public class CommItem
    {
        private readonly Guid _objectID;
        private readonly Transmission _transmission;

        public Guid ObjectID
        {
            get { return _objectID; }
        }

        public Transmission Transmission
        {
            get { return _transmission; }
        }

        public CommItem(Guid objectID, Transmission trans)
        {
            _objectID = objectID;
            _transmission = trans;
        }
    }

    public abstract class BotBase : SmartObjectBase
    {
        /// <summary>
        /// Resolve handlers cannot usefully throw into the runtime, so the handler stores its
        /// exception here and the AI getter adds it to the error it throws.
        /// </summary>
        private Exception _aiAssemblyResolveException;
        private AIBase _ai;

        internal string TeamName;
        internal TypeInfo AITypeInfo;

        internal override AIBase AI
        {
            get
            {
                if (_ai == null)
                {
                    // Cleared before each attempt, so a failed or skipped creation leaves no
                    // earlier domain referenced here.
                    Game.GameConn.AiAppDomain = null;

                    try
                    {
                        // If the type info is empty, _ai stays null. The getter returns null and
                        // tries again on the next access.
                        if (!AITypeInfo.IsEmpty)
                        {
                            Assembly executingAssembly = Assembly.GetExecutingAssembly();

                            Type aitype = AITypeInfo.Type;

                            // Create a limited app domain to isolate the AI from the Bots library.
                            AppDomainSetup domainSetup = new AppDomainSetup();
                            // The new domain probes for assemblies in the folder holding the AI
                            // assembly.
                            domainSetup.ApplicationBase = Path.GetDirectoryName(aitype.Assembly.Location);

                            // Starts from an empty permission set, so code in the new domain may
                            // execute and nothing more.
                            PermissionSet permissions = new PermissionSet(PermissionState.None);
                            permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));

                            // The handler is attached to the current domain on each creation. It
                            // answers every request with the already loaded AI assembly.
                            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(DefaultAppDomain_AIAssemblyResolve);

                            List<Assembly> fullTrustAssemblies = new List<Assembly>();
                            fullTrustAssemblies.Add(executingAssembly);

                            // Only the executing Bots assembly is named in the full-trust list, by
                            // strong name, so its code in the sandbox is not limited to execution
                            // permission.
                            StrongName[] fullTrustAssemblyNames = AssemblyManager.GetStrongNames(fullTrustAssemblies).ToArray();

                            Game.GameConn.AiAppDomain = AppDomain.CreateDomain(
                                "BotAIAppDomain", null, domainSetup, permissions, fullTrustAssemblyNames);

                            // Reset just before CreateInstance, so only a resolve error from this
                            // attempt is reported.
                            _aiAssemblyResolveException = null;

                            ObjectHandle handle = Game.GameConn.AiAppDomain.CreateInstance(
                                aitype.Assembly.FullName, aitype.FullName, false,
                                BindingFlags.CreateInstance, null, new object[0], null, null, null);

                            // Unwrap gives this domain a reference to the instance created in the
                            // sandbox, and Obj links that AI back to this bot.
                            _ai = (AIBase)handle.Unwrap();
                            _ai.Obj = this;
                        }
                    }
                    catch (Exception e)
                    {
                        String message =
                            String.Format("Cannot create instance of {0}.", AITypeInfo.TypeFullName);

                        if (_aiAssemblyResolveException != null)
                        {
                            message += " Error during assembly resolve: " + _aiAssemblyResolveException;
                        }

                        // Every failure becomes an AIException that names the AI type and includes
                        // any recorded resolve error, with the cause as its inner exception.
                        throw new AIException(message, e);
                    }
                }

                return _ai;
            }
            set
            {
                _ai = value;
            }
        }

#pragma warning disable 1591
        public Assembly DefaultAppDomain_AIAssemblyResolve(object sender, ResolveEventArgs e)
        {
            try
            {
                Tracer.WriteVerbose(String.Format("Resolving assembly '{0}'.", e.Name));

                // The requested name is only traced, and the same AI assembly is returned whatever
                // e.Name asks for.
                return AITypeInfo.Type.Assembly;
            }
            catch (Exception ex)
            {
                _aiAssemblyResolveException = ex;
            }

            // Returning null tells the runtime this handler could not resolve the assembly. The
            // exception has already been recorded.
            return null;
        }
#pragma warning restore 1591

        internal int ServiceAccessKey = -1;

        public override String Name
        {
            get { return base.Name; }
            internal set { base.Name = value; }
        }

        internal Navigation Nav
        {
            get { return (Navigation)NavigationBase; }
        }

        private Weapons _weapons;
        internal Weapons Weapons
        {
            get { return _weapons; }
        }

        private Communications _comm;
        internal Communications Comm
        {
            get { return _comm; }
        }

        private int _teamMemberID;

        public int TeamMemberID
        {
            get { return _teamMemberID; }
            internal set { _teamMemberID = value; }
        }

        private ObjectCreationInfo _creationInfo;

        public override ObjectCreationInfo CreationInfo
        {
            get
            {
                if (_creationInfo == null)
                {
                    _creationInfo = new BotCreationInfo(this);
                }

                return _creationInfo;
            }
        }

        internal BotBase(string meshFileNamePattern, string textureFileNamePattern,
            String name, string teamName, Type aiType, Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
            // A null aiType is accepted. Only a non-null type is required to derive from
            // BotAIBase.
            if (aiType != null && !(aiType.IsSubclassOf(typeof(BotAIBase))))
            {
                throw new ArgumentException("AI type must derive from BotAIBase", "aiType");
            }

            TeamName = teamName;
            AITypeInfo = new TypeInfo(aiType);

            ObjectType = ScannedObjectType.EnemyBot;

            FinishInit();

            // The state is created after FinishInit and uses this object's ObjectID together with
            // the initial position and heading.
            State = new BotState(ObjectID, position, heading);
        }
        
        /// <summary>
        /// Rebuilds a bot from creation info and state. FinishInit still creates fresh Weapons and
        /// Communications objects.
        /// </summary>
        public BotBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
            FinishInit();
        }

        private void FinishInit()
        {
            _weapons = new Weapons(this);
            _comm = new Communications(this);
        }

        internal override void InitFromCreationInfo(ObjectCreationInfo creationInfo)
        {
            base.InitFromCreationInfo(creationInfo);

            // The cast requires a BotCreationInfo. Any other creation info throws
            // InvalidCastException.
            BotCreationInfo bci = (BotCreationInfo)creationInfo;

            TeamName = bci.TeamName;
            TeamMemberID = bci.TeamMemberID;
            AITypeInfo = bci.AITypeInfo;
        }

        internal override NavigationBase CreateNav()
        {
            return new Navigation(this);
        }        

        internal override void ReceiveDamage(DamageComposition damage)
        {
            base.ReceiveDamage(damage);

            BotState s = (BotState)State;

            // Each subsystem gains its units divided by Constitution, capped at 100, and the byte
            // cast drops any fraction. For example, NavDamage 40 with NavUnits 30 and Constitution
            // 2 gives 40 + 15 = 55, while 95 + 15 caps at 100.
            s.NavDamage = (byte)Math.Min(s.NavDamage + damage.NavUnits / Constitution, 100f);
            s.ScannerDamage = (byte)Math.Min(s.ScannerDamage + damage.ScannerUnits / Constitution, 100f);
            s.WeaponsDamage = (byte)Math.Min(s.WeaponsDamage + damage.WeaponsUnits / Constitution, 100f);
            s.CommDamage = (byte)Math.Min(s.CommDamage + damage.CommUnits / Constitution, 100f);

            // The modified state is assigned back through the State setter so the new damage
            // values are stored.
            State = s;
        }

        internal override void MakeExtinct()
        {
            // Takes the world lock with true, unlike the false used in ProjectileBase when it only
            // reads the object keys. The world update and the removal from Bots happen inside the
            // lock, and finally always releases it.
            Game.AcquireWorldLock(true);
            try
            {
                base.MakeExtinct();
                Game.World.Bots.Remove(this);
            }
            finally
            {
                Game.ReleaseWorldLock(true);
            }
        }

        internal override void Render(Microsoft.DirectX.Direct3D.Device device, ViewScreen viewScreen)
        {
            base.Render(device, viewScreen);

            if (viewScreen.ShowLabels)
            {
                RenderLabel(viewScreen);
            }
        }

        /// <summary>
        /// Bots sort by team name and then by name. For example, ("Blue", "Zed") comes before
        /// ("Red", "Abe"). Against an object that is not a bot, only the names are compared.
        /// </summary>
        public override int CompareTo(ObjectBase other)
        {
            int result = 0;

            if (other is BotBase)
            {
                result = TeamName.CompareTo(((BotBase)other).TeamName);
            }

            if (result == 0)
            {
                result = Name.CompareTo(other.Name);
            }

            return result;
        }

    }
}
