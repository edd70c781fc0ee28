/*
 * Reads and writes settings objects as XML files in an LPAView folder under the user's documents
 * folder. Initialise must run first to set the folder. Until it does, Read returns null and Write
 * returns false. Both methods swallow every exception, so a caller only ever sees failure as null
 * or false. The instance type holds a list of IP addresses as its serialisable content.
 */
namespace LPAView.Models
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    class Settings
    {
        public List<string> IPAddresses { get; set; }

        public static bool Initialised
        {
            get;
            private set;
        }

        private static string settingsFolder;

        private static bool attemptedInitialisation = false;
      
        private Settings()
        {
            // assume no initialisation
            Initialised = false;
        }

        /// <summary>
        /// Locate settings folder 
        /// </summary>
        /// Settings folder is My Documents\LPAView
        public static bool Initialise()
        {
            // Only the first call works out the folder; later calls just return the stored result.
            if (!attemptedInitialisation)
            {
                attemptedInitialisation = true;

                // string.Format never returns null, so the check below always sets Initialised to
                // true. The trailing backslash lets Read and Write append a file name directly.
                settingsFolder = string.Format(@"{0}\LPAView\", Environment.GetFolderPath(Environment.SpecialFolder.Personal));

                Initialised = settingsFolder != null;
            }

            return Initialised;
        }

        internal static object Read(string filename, Type classType)
        {
            object t = null;

            try
            {
                if (settingsFolder != null)
                {
                    string pathToTest = string.Format(@"{0}{1}", settingsFolder, filename);
                    // A missing file, or one whose text is empty, leaves t null, the same result
                    // as having no settings.
                    if (File.Exists(pathToTest))
                    {
                        string s = File.ReadAllText(pathToTest);
                        if (!String.IsNullOrEmpty(s))
                        {
                            StringReader srdr = new StringReader(s);
                            // The returned object has the type given, so the caller casts it back
                            // to classType.
                            XmlSerializer x = new XmlSerializer(classType);
                            t = x.Deserialize(srdr);
                        }
                    }
                }
            }
            catch
            {
                // Any file or XML error is dropped here, and the method returns null.
                ;
            }

            return t;
        }

        internal static bool Write( string filename, object information )
        {
            bool success = false;

            try
            {

                if (settingsFolder != null && filename != null)
                {
                    string file = string.Format(@"{0}{1}", settingsFolder, filename);

                    // Serialising happens before the folder is created, so an object that cannot
                    // be serialised leaves nothing on disk. A null information throws here and
                    // ends with a false return.
                    XmlSerializer x = new XmlSerializer(information.GetType());
                    StringWriter sw = new StringWriter();
                    x.Serialize(sw, information);

                    // The folder is created on the first successful write.
                    if (!Directory.Exists(settingsFolder))
                    {
                        Directory.CreateDirectory(settingsFolder);
                    }

                    // This replaces any existing file with the same name.
                    File.WriteAllText(file, sw.ToString());
                    success = true;
                }
            }
            catch
            {
                ;
            }

            return success;
        }
    }
}
