// Replacement for the maker's TP.Library (not obtainable): a nullable Unicode string for SQL text,
// written from its callers (Lorrator.Library LogRow, CountRow; Lorrator.LPAView LogRow).
namespace TP.Library.Database
{
    /// <summary>
    /// Holds a text column's value; Format writes it quoted, or NULL when the text is null.
    /// </summary>
    public class NString
    {
        public NString()
        {
        }

        public NString(string text)
        {
            this.TextString = text;
        }

        public string TextString { get; set; }
    }
}
