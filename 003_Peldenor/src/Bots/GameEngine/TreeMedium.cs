/*
 * A medium tree: a TreeBase with trunk radius 0.25 and constitution 3, named "tree" when it is
 * built from mesh and texture patterns.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    internal class TreeMedium : TreeBase
    {
        protected override float TrunkRadius
        {
            get { return 0.25f; }
        }

        internal override float Constitution
        {
            get { return 3; }
        }

        #region Constructors

        public TreeMedium(string meshFileNamePattern, string textureFileNamePattern, Vector position, float heading)
            : base(meshFileNamePattern, textureFileNamePattern, "tree", position, heading)
        {
        }

        /// <summary>
        /// Rebuilds a tree from saved creation info and state by passing both unchanged to
        /// TreeBase.
        /// </summary>
        public TreeMedium(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }

        #endregion Constructors
    }
}
