using UnityEngine;

namespace Tides
{
    // Som que vem dentro de um prefab de efeito: toca o clipe quando o efeito liga, em 3D,
    // no volume comum de todos os efeitos (a galeria de efeitos zera para ficar muda).
    public class FxSound : MonoBehaviour
    {
        public static float Volume = 1f;
        public AudioClip prefabSound;           // nulo = efeito mudo (WeaponFx.Mute)

        void OnEnable()
        {
            if (!prefabSound || Volume <= 0f) return;
            var src = GetComponent<AudioSource>();
            if (!src) src = gameObject.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.PlayOneShot(prefabSound, Volume);
        }
    }
}
