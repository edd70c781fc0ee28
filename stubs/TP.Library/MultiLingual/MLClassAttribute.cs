// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;

namespace TP.Library.MultiLingual
{
    /// <summary>
    /// Marks a class whose static <see cref="MLString"/> fields (of any visibility) are
    /// translatable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class MLClassAttribute : Attribute
    {
    }
}
