// Replacement for the maker's TP.Library (not obtainable): SQL text inserted unquoted, written from
// its callers (Lorrator.Library LogRow, CountRow; Lorrator.LPAView LogRow).
namespace TP.Library.Database
{
    /// <summary>
    /// Text that Format inserts as it is, such as a table name or a column list.
    /// </summary>
    public class VerbatimString
    {
        public VerbatimString(string text)
        {
            this.Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return this.Text;
        }
    }
}
