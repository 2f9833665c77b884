// Metades de iteradores descompilados sem MoveNext/Dispose nem quem os chame (lj; ly, que seria o SystemsRun):
// ficam fora da compilação (Compile Remove no Tides.csproj).
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Tides
{
    public sealed partial class AutoTest : MonoBehaviour
    {
        private sealed partial class lj : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Reset always throws NotSupportedException, so this enumerator cannot be rewound;
            /// running it again takes a new instance.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }
            /// <summary>
            /// The non-generic Current returns the dak field as it is, with no check on whether
            /// iteration has started or ended.
            /// </summary>
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute] get { return this.dak; }
            }
        }

        private sealed partial class ly : IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Holds the state number handed to the constructor.
            /// </summary>
            private int ddd;
            private object dde;
            /// <summary>
            /// This is the only public field, so it is the only one a creator can fill in an object
            /// initializer right after construction.
            /// </summary>
            public AutoTest ddf;
            private AutoTest.gl ddg;
            private AutoTest.gn ddh;
            private AutoTest.gp ddi;
            private AutoTest.gr ddj;
            private AutoTest.gs ddk;
            private AutoTest.gt ddl;
            private bool ddm;
            private bool ddn;
            private string ddo;
            private string ddp;
            private EntityView ddq;
            private Interact ddr;
            private Interact dds;
            private int ddt;
            private EntityView ddu;
            private int ddv;
            private GameObject ddw;
            private bool ddx;
            private bool ddy;
            private int ddz;
            private List<ItemDef> dea;
            private int deb;
            private List<GameObject> dec;
            private List<ActorAnim> ded;
            private float dee;
            private string deh;
            private Renderer[] dei;
            private string dej;
            private List<Light> dek;
            private CityTune del;
            private float dem;
            private List<Animator> den;
            private List<ParticleSystem> deo;
            private List<Renderer> dep;
            private Interact deq;
            private float[] der;
            private CampSite des;
            private EntityView det;
            private int deu;
            private (string, string)[] dev;
            private string[] dew;
            /// <summary>
            /// Stores the given state in ddd and nothing else; every other field keeps its default
            /// (null, zero or false) until assigned.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            public ly(int state) { this.ddd = state; }
        }
    }
}
