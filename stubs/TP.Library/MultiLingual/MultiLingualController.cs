// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TP.Library.MultiLingual
{
    /// <summary>
    /// The translatable texts are the static MLString fields (of any access) of the [MLClass]
    /// classes in the application's assembly and in the assemblies it references that use this
    /// library. Each assembly has its own language file per language, "&lt;assembly&gt;-&lt;iso&gt;.txt",
    /// holding one "Namespace.Class.Field=text" line per text.
    /// </summary>
    public class MultiLingualController : INotifyPropertyChanged
    {
        public static MultiLingualController Instance { get; } = new MultiLingualController();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// False while a right-to-left language is in use.
        /// </summary>
        public bool LeftToRight { get; private set; } = true;

        private MultiLingualController()
        {
        }

        /// <summary>
        /// Writes the current texts (English unless a language was loaded) into the files for iso
        /// in path, creating the folder if needed. Assemblies without texts get no file.
        /// </summary>
        public void GenerateLanguageFiles(Type appType, string iso, string path)
        {
            Directory.CreateDirectory(path);
            foreach (Assembly assembly in Assemblies(appType))
            {
                List<string> lines = Texts(assembly).Select(t => t.Key + "=" + t.Value.Text).ToList();
                if (lines.Count > 0)
                {
                    File.WriteAllLines(Path.Combine(path, FileName(assembly, iso)), lines, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Gives every text its translation from the files for iso in folder; a text missing
        /// there, or a missing file, gives English. Then tells listeners that everything changed.
        /// </summary>
        public void ChangeLanguage(Type appType, string folder, string translation, string iso)
        {
            foreach (Assembly assembly in Assemblies(appType))
            {
                Dictionary<string, string> translations = Read(Path.Combine(folder, FileName(assembly, iso)));
                foreach (KeyValuePair<string, MLString> text in Texts(assembly))
                {
                    string translated;
                    text.Value.Text = translations.TryGetValue(text.Key, out translated) ? translated : text.Value.EnglishText;
                }
            }

            LeftToRight = true;
            try
            {
                LeftToRight = !CultureInfo.GetCultureInfo(iso).TextInfo.IsRightToLeft;
            }
            catch (CultureNotFoundException)
            {
                // An unknown code is taken as left to right.
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        private static string FileName(Assembly assembly, string iso)
        {
            return string.Format("{0}-{1}.txt", assembly.GetName().Name, iso);
        }

        /// <summary>
        /// The application's assembly and, following references, every assembly that references
        /// this library.
        /// </summary>
        private static List<Assembly> Assemblies(Type appType)
        {
            string library = typeof(MultiLingualController).Assembly.GetName().Name;
            var found = new List<Assembly> { appType.Assembly };
            for (int i = 0; i < found.Count; i++)
            {
                foreach (AssemblyName name in found[i].GetReferencedAssemblies())
                {
                    if (found.Any(a => a.GetName().Name == name.Name))
                    {
                        continue;
                    }
                    try
                    {
                        Assembly referenced = Assembly.Load(name);
                        if (referenced.GetReferencedAssemblies().Any(r => r.Name == library))
                        {
                            found.Add(referenced);
                        }
                    }
                    catch (Exception)
                    {
                        // An assembly that cannot be loaded has no texts to offer.
                    }
                }
            }
            return found;
        }

        private static IEnumerable<KeyValuePair<string, MLString>> Texts(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types.Where(t => t.IsDefined(typeof(MLClassAttribute), false)))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType == typeof(MLString) && field.GetValue(null) is MLString text)
                    {
                        yield return new KeyValuePair<string, MLString>(type.FullName + "." + field.Name, text);
                    }
                }
            }
        }

        private static Dictionary<string, string> Read(string filename)
        {
            var translations = new Dictionary<string, string>();
            if (File.Exists(filename))
            {
                foreach (string line in File.ReadAllLines(filename, Encoding.UTF8))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        translations[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
            return translations;
        }
    }
}
