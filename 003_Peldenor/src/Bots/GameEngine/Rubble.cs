using Microsoft.DirectX.Direct3D;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Mesh of what is left of a destroyed object.
    /// </summary>
    internal static class Rubble
    {
        /// <summary>
        /// Rubble has no mesh built in code: it returns null, and the caller then loads the
        /// object's mesh file, which MakeDestroyed has set to Rubble01.x, with its materials.
        /// </summary>
        internal static Mesh CreateMesh(Device device, out ExtendedMaterial[] materials, out Texture texture)
        {
            materials = null;
            texture = null;
            return null;
        }
    }
}
