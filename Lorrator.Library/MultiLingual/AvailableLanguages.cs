/*
 * Builds the static language list from a text file in a Languages folder beside the executing
 * assembly. The file is named after the entry assembly, or after "UT" when there is no entry
 * assembly. Lines alternate between a display name and an ISO code. English ("en-GB") is always
 * inserted first, even when the file is missing or unreadable. Languages is never cleared, so each
 * Generate call adds its entries to those already in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Lorrator.Library.MultiLingual
{
    public class AvailableLanguages
    {
        public static List<Language> Languages { get; private set; }

        static AvailableLanguages()
        {
            Languages = new List<Language>();
        }

        public static void Generate()
        {
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                Assembly assembly = Assembly.GetEntryAssembly();
                // GetEntryAssembly can return null, which is why the prefix has a fallback.
                string prefix = assembly == null ? "UT" : assembly.GetName().Name;

                string filename = string.Format("{0}\\Languages\\{1}-Languages.txt", path, prefix);
                if (File.Exists(filename))
                {
                    string[] array = File.ReadAllLines(filename);

                    //  Get rid of any trailing blank lines, as they will throw the algorithm.
                    List<string> list = array.ToList<string>();
                    // Removes trailing blank or whitespace-only lines so they do not spoil the
                    // pairing: four lines plus one trailing blank would count 5, which is odd, and
                    // nothing would be read.
                    while (list.Count > 0)
                    {
                        string last = list[list.Count - 1].Trim();
                        if (last != string.Empty)
                        {
                            break;
                        }

                        list.RemoveAt(list.Count - 1);
                    }

                    array = list.ToArray();

                    // An odd line count means the file is skipped entirely, so only English is
                    // added. For example, "Deutsch", "de-DE", "Français", "fr-FR" give two
                    // languages.
                    bool odd = (array.Length & 1) != 0;
                    if (!odd)
                    {
                        for (int i = 0; i + 1 < array.Length; i += 2)
                        {

                            // Blank lines in the middle are not removed, so they are paired as
                            // they stand.
                            Language language = new Language()
                            {
                                Translation = array[i],
                                ISO = array[i + 1]
                            };

                            Languages.Add(language);
                        }
                    }
                }
            }
            catch (Exception )
            {
                //  Ignore all errors.
            }

            //  Add English as the default - all UT are written in English.
            Language english = new Language()
            {
                Translation = "English",
                ISO = "en-GB"
            };

            // Index 0 puts English first whether or not the file added anything. An English entry
            // in the file would appear a second time.
            Languages.Insert(0, english);       
        }
    }
    
}
