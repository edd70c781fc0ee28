// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace TP.Library.Helpers
{
    /// <summary>
    /// Makes deep copies of object graphs.
    /// </summary>
    public static class CloneHelper
    {
        /// <summary>
        /// Copies an object and everything it refers to, field by field. Strings, primitives,
        /// enums, DateTime, TimeSpan, Guid, decimal, types and other reflection objects and
        /// delegates are shared rather than copied. Arrays, lists and dictionaries are copied
        /// through their fields. An object reached twice is copied once, so cycles are kept.
        /// Dictionaries whose keys use reference hash codes are not valid after copying.
        /// </summary>
        /// <param name="source">The object to copy; may be null.</param>
        /// <returns>The copy, or null.</returns>
        public static object DeepCopy(object source)
        {
            return Copy(source, new Dictionary<object, object>(ReferenceComparer.Instance));
        }

        private static object Copy(object source, Dictionary<object, object> copies)
        {
            if (source == null)
            {
                return null;
            }

            Type type = source.GetType();
            if (IsShared(source, type))
            {
                return source;
            }

            object existing;
            if (copies.TryGetValue(source, out existing))
            {
                return existing;
            }

            Array array = source as Array;
            if (array != null)
            {
                return CopyArray(array, type, copies);
            }

            object copy = FormatterServices.GetUninitializedObject(type);
            copies.Add(source, copy);

            for (Type current = type; current != null; current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Copy(field.GetValue(source), copies));
                }
            }

            return copy;
        }

        private static object CopyArray(Array source, Type type, Dictionary<object, object> copies)
        {
            Type elementType = type.GetElementType();
            int[] lengths = new int[source.Rank];
            int[] lowerBounds = new int[source.Rank];
            for (int dimension = 0; dimension < source.Rank; dimension++)
            {
                lengths[dimension] = source.GetLength(dimension);
                lowerBounds[dimension] = source.GetLowerBound(dimension);
            }

            Array copy = Array.CreateInstance(elementType, lengths, lowerBounds);
            copies.Add(source, copy);

            if (source.Length == 0)
            {
                return copy;
            }

            if (elementType.IsPrimitive || elementType.IsEnum || elementType == typeof(string))
            {
                Array.Copy(source, copy, source.Length);
                return copy;
            }

            int[] index = (int[])lowerBounds.Clone();
            for (int item = 0; item < source.Length; item++)
            {
                copy.SetValue(Copy(source.GetValue(index), copies), index);

                // Move to the next index, last dimension fastest.
                for (int dimension = source.Rank - 1; dimension >= 0; dimension--)
                {
                    index[dimension]++;
                    if (index[dimension] < lowerBounds[dimension] + lengths[dimension])
                    {
                        break;
                    }

                    index[dimension] = lowerBounds[dimension];
                }
            }

            return copy;
        }

        private static bool IsShared(object source, Type type)
        {
            return type.IsPrimitive
                || type.IsEnum
                || type.IsPointer
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(DateTimeOffset)
                || type == typeof(TimeSpan)
                || type == typeof(Guid)
                || type == typeof(IntPtr)
                || type == typeof(UIntPtr)
                || type == typeof(DBNull)
                || source is MemberInfo
                || source is Assembly
                || source is Module
                || source is Delegate;
        }

        /// <summary>
        /// Compares keys by reference, so each source object is copied once.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            int IEqualityComparer<object>.GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
