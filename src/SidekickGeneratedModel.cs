using UnityEngine;

namespace Tides
{
    // A generated character model; its mesh and avatar are owned here and
    // freed with it.
    public sealed class SidekickGeneratedModel : MonoBehaviour
    {
        public string ShapeKey;
        public Mesh Mesh;
        public Avatar Avatar;

        /// <summary>
        /// Any other renderer still using this mesh or avatar loses it here.
        /// </summary>
        void OnDestroy()
        {
            if (Mesh) Object.Destroy(Mesh);
            if (Avatar) Object.Destroy(Avatar);
        }
    }
}
