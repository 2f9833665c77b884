// Stand-in for the Unity engine (UnityEngine): Keyframe, AnimationCurve, Gradient and its keys; only the members the client and the stand-in call.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(m_Keys, (p, q) => p.time.CompareTo(q.time));
            }
        }

        public int length => m_Keys.Length;

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            if (t0 == t1) return new AnimationCurve(new Keyframe(t0, v0));
            float s = (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }

        // Hermite between neighbouring keys; the end values hold outside the keys.
        public float Evaluate(float t)
        {
            // Only the tangents shape a segment here: Unity's key weights and its other wrap modes
            // have no counterpart in this stub.
            var k = m_Keys;
            if (k.Length == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (t > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { m_Color = (GradientColorKey[])value.Clone(); Array.Sort(m_Color, (p, q) => p.time.CompareTo(q.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { m_Alpha = (GradientAlphaKey[])value.Clone(); Array.Sort(m_Alpha, (p, q) => p.time.CompareTo(q.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Linear blend between the keys, colour and alpha separately.
        public Color Evaluate(float t)
        {
            // Colours always blend linearly here; Unity's Fixed gradient mode, which steps from
            // key to key, has no counterpart in this stub.
            Color c = Color.white;
            var ck = m_Color;
            if (ck.Length > 0)
            {
                if (t <= ck[0].time) c = ck[0].color;
                else if (t >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
                else
                {
                    int i = 0;
                    while (t > ck[i + 1].time) i++;
                    float span = ck[i + 1].time - ck[i].time;
                    c = Color.LerpUnclamped(ck[i].color, ck[i + 1].color, span > 0f ? (t - ck[i].time) / span : 1f);
                }
            }
            float a = 1f;
            var ak = m_Alpha;
            if (ak.Length > 0)
            {
                if (t <= ak[0].time) a = ak[0].alpha;
                else if (t >= ak[ak.Length - 1].time) a = ak[ak.Length - 1].alpha;
                else
                {
                    int i = 0;
                    while (t > ak[i + 1].time) i++;
                    float span = ak[i + 1].time - ak[i].time;
                    a = ak[i].alpha + (ak[i + 1].alpha - ak[i].alpha) * (span > 0f ? (t - ak[i].time) / span : 1f);
                }
            }
            c.a = a;
            return c;
        }
    }
}
