// Stand-in for HG's ArrayUtils and ListUtils helpers (append, remove, ensure capacity, bounds checks) — not the game's code.
using System;
using System.Collections.Generic;

namespace HG
{
    public static partial class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            int n = array?.Length ?? 0;
            Array.Resize(ref array, n + 1);
            array[n] = value;
        }

        public static void ArrayInsert<T>(ref T[] array, int position, in T value)
        {
            var l = new List<T>(array ?? new T[0]);
            l.Insert(position, value);
            array = l.ToArray();
        }

        public static void ArrayRemoveAtAndResize<T>(ref T[] array, int position, int count = 1)
        {
            var l = new List<T>(array ?? new T[0]);
            l.RemoveRange(position, count);
            array = l.ToArray();
        }

        public static void EnsureCapacity<T>(ref T[] array, int capacity)
        {
            if (array == null) array = new T[capacity];
            else if (array.Length < capacity) Array.Resize(ref array, capacity);
        }

        public static bool IsInBounds<T>(T[] array, int index) => array != null && index >= 0 && index < array.Length;
        public static T GetSafe<T>(T[] array, int index) => IsInBounds(array, index) ? array[index] : default;
        public static T GetSafe<T>(T[] array, int index, in T defaultValue) => IsInBounds(array, index) ? array[index] : defaultValue;
        public static void SetAll<T>(T[] array, in T value) { if (array != null) for (int i = 0; i < array.Length; i++) array[i] = value; }
        public static T[] Clone<T>(T[] src) => src == null ? null : (T[])src.Clone();
        public static bool SequenceEquals<T>(T[] a, T[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            var c = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++) if (!c.Equals(a[i], b[i])) return false;
            return true;
        }
    }

    public static partial class ListUtils
    {
        public static bool IsInBounds<T>(List<T> list, int index) => list != null && index >= 0 && index < list.Count;
        public static T GetSafe<T>(List<T> list, int index) => IsInBounds(list, index) ? list[index] : default;
    }
}
