using System;
using System.IO;

namespace Lorrator.Library.Helpers
{
    /// <summary>
    /// Appends timestamped lines to a fixed debug file, but only while Enable is set.
    /// </summary>
    public class DebugFileHelper
    {
        static object mutex = new object();

        public static bool Enable { private get; set; }

        public static void Write(string text)
        {
            if (Enable)
            {
                // The lock serialises writers within this process. Write errors, including clashes
                // with other processes, are ignored.
                lock (mutex)
                {
                    try
                    {
                        DateTime dateTime = DateTime.Now;
                        string output = string.Format("{0}: {1}\r\n", dateTime, text);
                        File.AppendAllText(@"c:\temp\DebugFile.txt", output);
                    }
                    catch
                    {
                        //  Ignore any filewrite errors, used for debug only.
                        //  Errors may also be caused by reading and writing to the file the same time.
                        //  Especially if the interval is short.
                    }
                }
            }
        }
    }
}
