using UnityEngine;

namespace CyviVik
{
    /// <summary>
    /// The company building's blue shipping container that the showroom is built into: where it
    /// stands and how it is opened and put back.
    /// </summary>
    internal static class VanillaCompanyContainer
    {
        /// <summary>
        /// Center is the room's floor centre and Door the doorway centre, both in world space;
        /// Rotation faces into the container. Width, Depth and Height are the room's inner sizes.
        /// </summary>
        internal struct Anchor
        {
            internal Vector3 Center, Door;
            internal Quaternion Rotation;
            internal float Width, Depth, Height;
            internal string Source;
        }

        internal static bool IsBlueContainerRenderer(MeshRenderer renderer) => GJNativeShellReplacement.IsBlueMaterial(renderer);

        /// <summary>Undoes whichever opening is active, the wall cut or the shell replacement.</summary>
        internal static void Restore()
        {
            GJNativeWallCut.Restore();
            GJNativeShellReplacement.Restore();
        }
    }
}
