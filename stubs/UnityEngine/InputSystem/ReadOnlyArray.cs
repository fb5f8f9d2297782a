// Stand-in for the Unity engine: the Input System's ReadOnlyArray<T>, a read-only view of
// a device or control list.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// A read-only view over a whole array, where a null array reads as empty.
    /// </summary>
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array == null ? 0 : array.Length;

        public TValue this[int index]
        {
            get
            {
                if (array == null || index < 0 || index >= array.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(index));
                return array[index];
            }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            if (array == null) yield break;
            foreach (var v in array) yield return v;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
