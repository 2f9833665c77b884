using System.Collections;
using UnityEngine;

namespace TreasureFX{
    public class TreasureFXLoopScript : MonoBehaviour{
        public GameObject chosenEffect;
        public float loopTimeLimit = 2f;

        void Start()
        {
            PlayEffect();
        }

        public void PlayEffect()
        {
            // Started by name: renaming EffectLoop stops the loop.
            StartCoroutine("EffectLoop");
        }

        /// <summary>
        /// I Instantiate the chosen effect and then destroy it at the end of the looptimelimit
        /// </summary>
        IEnumerator EffectLoop() {
            GameObject effectPlayer = Instantiate(chosenEffect, transform.position, transform.rotation);
            yield return new WaitForSeconds(loopTimeLimit);
            Destroy(effectPlayer);
            // A fresh coroutine per pass repeats this until the object is disabled or destroyed.
            PlayEffect();
        }
    }
}
