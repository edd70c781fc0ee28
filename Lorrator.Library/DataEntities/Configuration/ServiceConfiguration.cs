/*
 * Holds a service's name, the EventLog it writes to, and whether it runs as a console.
 */
using System.Diagnostics;

namespace Lorrator.Library.DataEntities.Configuration
{
    public class ServiceConfiguration
    {
        public EventLog Log { get; set; }
        public bool RunningAsConsole { get; set; }
        public string Name { get; set; }
    }
}
