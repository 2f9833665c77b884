// Stand-in for the Unity engine (UnityEngine): Rigidbody and UnityEngine.AI.NavMeshAgent as plain holders (nothing is simulated); only the members the client calls.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }
}

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
    }
}
