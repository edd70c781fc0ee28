/*
 * Holds the application name as a registry path under Lorrator: setting "Tool" stores
 * "Lorrator\Tool". It stays null until set.
 */
namespace Lorrator.Library.Registry
{
    public class ApplicationRegistry
    {
        private static string application;
        public static string Application
        {
            get
            {
                return application;
            }
            set
            {
                application = string.Format( @"Lorrator\{0}", value);
            }
        }
    }
}
