// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;

namespace TP.Library.Lang
{
    /// <summary>
    /// An error raised by the library itself, e.g. connecting a socket that is already connected.
    /// </summary>
    [Serializable]
    public class LangException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LangException"/> class.
        /// </summary>
        /// <param name="message">What went wrong.</param>
        public LangException(string message)
            : base(message)
        {
        }
    }
}
