namespace Tides
{
    /// <summary>
    /// One thing you can act on nearby.
    /// </summary>
    public sealed class Interact
    {
        public string Kind;        // "npc" | "portal"
        public string Id, Label, Sub;
        public UnityEngine.Vector3 Pos;
        /// <summary>
        /// Defaults to 4 unless the creator sets it.
        /// </summary>
        public float Radius = 4f;
        public int Index;
        public NpcDef Npc;
        public PortalDef Portal;
        public string Service => Kind;   // o que a interação oferece: "npc" ou "portal"
    }
}
