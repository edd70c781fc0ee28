// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.MultiLingual
{
    /// <summary>
    /// A translatable text. It holds the English text, which is also the text shown until a
    /// translation is loaded. Static MLString fields of classes marked with
    /// <see cref="MLClassAttribute"/> are the translatable ones.
    /// </summary>
    public class MLString
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MLString"/> class.
        /// </summary>
        /// <param name="englishText">The English text.</param>
        public MLString(string englishText)
        {
            this.EnglishText = englishText ?? string.Empty;
            this.Text = this.EnglishText;
        }

        /// <summary>
        /// Gets the text in the current language.
        /// </summary>
        public string Text { get; internal set; }

        /// <summary>
        /// Gets the English text given at construction.
        /// </summary>
        internal string EnglishText { get; private set; }

        /// <summary>
        /// Returns the text in the current language.
        /// </summary>
        /// <returns>The value of <see cref="Text"/>.</returns>
        public override string ToString()
        {
            return this.Text;
        }
    }
}
