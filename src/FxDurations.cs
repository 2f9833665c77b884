/*
 * Two small per-frame effect components: one lowers a sibling Light's intensity in a straight line
 * from its starting value to zero over `life` seconds, then destroys its object or disables
 * itself; the other spins its transform at a fixed rate in local or world space.
 */
using UnityEngine;

namespace Tides
{
    /// <summary>A light that fades out over its life, such as a flash.</summary>
    public sealed class FxLightFade : MonoBehaviour
    {
        public float life = 0.2f;
        public bool killAfterLife = true;
        Light li;
        float start;

        void Start()
        {
            li = GetComponent<Light>();
            // Without a Light the component switches itself off, so Update never reads a null
            // light.
            if (li) start = li.intensity; else enabled = false;
        }

        void Update()
        {
            // Each frame removes start × dt / life, so an intensity of 2 with life 0.2 falls 10
            // per second and reaches zero after 0.2 s; the 0.01 floor keeps a life of zero from
            // dividing by zero.
            li.intensity -= start * (Time.deltaTime / Mathf.Max(0.01f, life));
            if (li.intensity <= 0f)
            {
                li.intensity = 0f;
                if (killAfterLife) Destroy(gameObject);
                else enabled = false;
            }
        }
    }

    /// <summary>A steady spin.</summary>
    public sealed class FxSpin : MonoBehaviour
    {
        public enum SpaceKind { Local, World }
        public Vector3 rotateVector = Vector3.zero;
        public SpaceKind rotateSpace = SpaceKind.Local;
        void Update()
        {
            transform.Rotate(rotateVector * Time.deltaTime, rotateSpace == SpaceKind.World ? Space.World : Space.Self);
        }
    }
}
