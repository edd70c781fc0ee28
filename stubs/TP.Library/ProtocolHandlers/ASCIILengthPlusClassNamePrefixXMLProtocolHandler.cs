// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System.Text;
using TP.Library.Helpers;

namespace TP.Library.ProtocolHandlers
{
    /// <summary>
    /// Like <see cref="ASCIILengthPrefixXMLProtocolHandler"/>, but an object's body is its short
    /// class name followed by its XML, e.g. "StatusCollection&lt;?xml ...". The receiver splits at
    /// the first '&lt;'. A received message is delivered as the whole body string.
    /// </summary>
    public class ASCIILengthPlusClassNamePrefixXMLProtocolHandler : ASCIILengthPrefixXMLProtocolHandler
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="ASCIILengthPlusClassNamePrefixXMLProtocolHandler"/> class.
        /// </summary>
        /// <param name="lengthDigits">How many decimal digits the length header has.</param>
        public ASCIILengthPlusClassNamePrefixXMLProtocolHandler(int lengthDigits)
            : base(lengthDigits)
        {
        }

        /// <summary>
        /// Creates the body: the string itself, or the class name and the object's XML, as UTF-8.
        /// </summary>
        /// <param name="obj">The object being sent.</param>
        /// <returns>The body bytes.</returns>
        protected override byte[] CreateBody(object obj)
        {
            string text = obj as string;
            if (text == null)
            {
                text = obj.GetType().Name + XmlHelper.ToString(obj);
            }

            return Encoding.UTF8.GetBytes(text);
        }
    }
}
