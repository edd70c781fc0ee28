/*
 * Holds one process-wide object in Instance for whoever sets it; it starts null, and nothing here
 * checks or creates it.
 */
namespace Lorrator.Library.ViewModel
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Gets or sets the instance.
        /// </summary>
        /// <value>
        /// Determines the instance.
        /// </value>
        public static object Instance { set; get; }

        /// <summary>
        /// Initializes static members of the <see cref="ViewModelLocator" /> class.
        /// </summary>
        static ViewModelLocator()
        {
            Instance = null;
        }
    }
}
