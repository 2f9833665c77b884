// Stand-in for the Unity engine (UnityEngine): Animator, AnimationClip, Avatar and the humanoid description, and the Playables/Animations graph API as plain holders (nothing is animated); only the members the client calls.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    // Unity's order: each digit's proximal, intermediate and distal bones follow one another (the client relies on it).
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public partial class RuntimeAnimatorController : Object { }

    public partial class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public bool isHuman => avatar && avatar.isHuman;

        /// <summary>The transform under this animator named for that bone in the avatar's human description; null without one.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string want = humanBoneId.ToString(), bone = null;
            foreach (var hb in avatar.human)
                if (hb.humanName != null && string.Equals(hb.humanName.Replace(" ", ""), want, StringComparison.OrdinalIgnoreCase)) { bone = hb.boneName; break; }
            return bone == null ? null : Find(transform, bone);
        }

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { var r = Find(t.GetChild(i), name); if (r) return r; }
            return null;
        }
    }

    public sealed partial class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public partial class Avatar : Object
    {
        // The human bones of the description the avatar was built from.
        internal HumanBone[] human = Array.Empty<HumanBone>();

        /// <summary>
        /// This is always true in this stub. In Unity, an avatar built from a description that does
        /// not map the required human bones is not valid and reports false.
        /// </summary>
        public bool isValid => true;
        /// <summary>
        /// Here any avatar whose description listed at least one human bone counts as human, with
        /// no check of which bones those are. Unity reports true only for a valid humanoid avatar.
        /// </summary>
        public bool isHuman => human.Length > 0;
    }

    public static partial class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var human = humanDescription.human != null ? (HumanBone[])humanDescription.human.Clone() : Array.Empty<HumanBone>();
            return new Avatar { name = go ? go.name : "", human = human };
        }
    }

    public partial struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch;
    }

    public partial struct HumanBone
    {
        public string humanName { get; set; }
        public string boneName { get; set; }
        public HumanLimit limit;
    }

    public partial struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
    }

    public partial struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    // One node of a graph: its local time and speed, the weights of its inputs, its clip.
    internal sealed class PlayableNode
    {
        public PlayableGraph.Graph graph;
        public double time, speed = 1;
        public float[] weights = Array.Empty<float>();
        public PlayableNode[] inputs = Array.Empty<PlayableNode>();
        public AnimationClip clip;
        public bool footIK = true;
    }

    public partial struct PlayableHandle
    {
        internal PlayableNode node;
        public bool IsValid() => node != null && node.graph.valid;
    }

    internal sealed class PlayableOutputNode
    {
        public PlayableGraph.Graph graph;
        public string name;
        public Animator target;
        public PlayableNode source;
    }

    public partial struct PlayableOutputHandle
    {
        internal PlayableOutputNode node;
        public bool IsValid() => node != null && node.graph.valid;
    }

    public partial struct PlayableGraph
    {
        internal sealed class Graph
        {
            public string name;
            public bool valid = true, playing;
            public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
            public readonly List<PlayableNode> nodes = new();
        }

        internal Graph g;

        public static PlayableGraph Create(string name) => new PlayableGraph { g = new Graph { name = name } };

        public bool IsValid() => g != null && g.valid;
        public void Destroy() { if (g != null) g.valid = false; }
        /// <summary>
        /// This only sets a flag. Node times move only through Evaluate, and the mode set by
        /// SetTimeUpdateMode is just stored. In Unity, a playing graph that is not in Manual mode
        /// is evaluated every frame on its own.
        /// </summary>
        public void Play() => g.playing = true;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => g.mode = value;

        /// <summary>Moves every node's time on by dt times its speed; nothing is posed.</summary>
        public void Evaluate(float deltaTime)
        {
            foreach (var n in g.nodes) n.time += deltaTime * n.speed;
        }

        /// <summary>
        /// This stub ignores sourceOutputPort and always links the source node itself. Unity
        /// connects from that particular output port of the source.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var d = destination.GetHandle().node;
            if (d == null || source.GetHandle().node == null || destinationInputPort < 0) return false;
            if (destinationInputPort >= d.inputs.Length)
            {
                Array.Resize(ref d.inputs, destinationInputPort + 1);
                Array.Resize(ref d.weights, destinationInputPort + 1);
            }
            d.inputs[destinationInputPort] = source.GetHandle().node;
            return true;
        }

        internal PlayableNode Add(int inputCount, AnimationClip clip)
        {
            var n = new PlayableNode { graph = g, clip = clip, inputs = new PlayableNode[inputCount], weights = new float[inputCount] };
            g.nodes.Add(n);
            return n;
        }
    }

    public static partial class PlayableExtensions
    {
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().node.time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().node.time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().node.speed = value;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = playable.GetHandle().node;
            if (inputIndex >= 0 && inputIndex < n.weights.Length) n.weights[inputIndex] = weight;
        }
    }

    public static partial class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            output.GetHandle().node.source = value.GetHandle().node;
        }
    }
}

namespace UnityEngine.Animations
{
    public partial struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { handle = new PlayableHandle { node = graph.Add(0, clip) } };
        public AnimationClip GetAnimationClip() => handle.node.clip;
        public void SetApplyFootIK(bool value) => handle.node.footIK = value;
    }

    public partial struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount) => new AnimationMixerPlayable { handle = new PlayableHandle { node = graph.Add(inputCount, null) } };
    }

    public partial struct AnimationPlayableOutput : IPlayableOutput
    {
        PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { handle = new PlayableOutputHandle { node = new PlayableOutputNode { graph = graph.g, name = name, target = target } } };
        }
    }
}
