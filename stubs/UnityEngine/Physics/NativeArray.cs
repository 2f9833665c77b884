// Stand-in for the Unity engine (Unity.Collections): NativeArray<T>, here a view over a managed array (writes go to that array); only the members the client calls.
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public partial struct NativeArray<T> : IEnumerable<T> where T : struct
    {
        readonly T[] items;

        /// <summary>Engine side: a view over the array, sharing its memory (as Texture2D.GetPixelData does).</summary>
        internal NativeArray(T[] array, bool shareMemory) { items = shareMemory ? array : (T[])array.Clone(); }

        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Length => items != null ? items.Length : 0;

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
