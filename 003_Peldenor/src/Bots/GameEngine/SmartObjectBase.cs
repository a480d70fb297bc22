/*
 * Base for world objects that carry an AI, a navigation component and a scanner. Navigation and
 * the scanner are created lazily on first access and reused afterwards; navigation comes from the
 * subclass's CreateNav factory, and the scanner is bound to this object. The name-and-position
 * constructor gives the object a fresh ObjectState, while the creation-info constructor hands the
 * supplied state to the base.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    public abstract class SmartObjectBase : ObjectBase
    {
        /// <summary>
        /// Because the field is internal, code in the assembly can read or assign it directly,
        /// bypassing the lazy creation in NavigationBase.
        /// </summary>
        internal NavigationBase _navigation;
        private Scanner _scanner;

        #region Internal Properties

        internal abstract AIBase AI { get; set; }
        internal NavigationBase NavigationBase
        {
            get
            {
                if (_navigation == null)
                {
                    _navigation = CreateNav();
                }
                return _navigation;
            }
        }

        internal Scanner Scanner
        {
            get
            {
                if (_scanner == null)
                {
                    _scanner = new Scanner(this);
                }
                return _scanner;
            }
        }

        #endregion Internal Properties

        #region Abstract Methods

        internal abstract NavigationBase CreateNav();

        #endregion Abstract Methods

        #region Constructors

        internal SmartObjectBase(string meshFileNamePattern, string textureFileNamePattern, string name, Vector position,
            float heading)
            : base(meshFileNamePattern, textureFileNamePattern, name, position, heading)
        {
            State = new ObjectState(ObjectID, position, heading);
        }

        public SmartObjectBase(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }

        #endregion Constructors
    }
}
