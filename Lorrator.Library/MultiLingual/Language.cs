namespace Lorrator.Library.MultiLingual
{
    /// <summary>
    /// Defines a language for translation.
    /// </summary>
    public class Language
    {
        /// <summary>
        /// The language translation.
        /// </summary>
        public string Translation { get; set; }

        /// <summary>
        /// The ISO code for the language.
        /// </summary>
        public string ISO { get; set; }
    }
}
