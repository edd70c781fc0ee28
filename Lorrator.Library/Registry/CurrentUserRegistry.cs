/*
 * Reads and writes per-user settings under HKEY_CURRENT_USER\SOFTWARE\ followed by
 * ApplicationRegistry.Application, for example SOFTWARE\Lorrator\Tool. Every method does nothing,
 * or returns null, false or 0, until the application name is set. Getters open the key read-only
 * and return that default when the key or the value is missing. Setters create the key path as
 * needed.
 */
using Microsoft.Win32;

namespace Lorrator.Library.Registry
{
    public class CurrentUserRegistry
    {
        private static string keyText
        {
            get { return string.Format(@"SOFTWARE\{0}", ApplicationRegistry.Application); }
        }

        /// <summary>
        /// A value of another registry type, such as a DWORD, also returns null.
        /// </summary>
        public static string GetString(string setting)
        {
            string value = null;

            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyText);

                if (key != null)
                {
                    value = key.GetValue(setting) as string;
                    key.Close();
                }
            }
            return value;
        }

        public static void SetString(string setting, string value)
        {
            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyText);
                if (key != null)
                {
                    key.SetValue(setting, value);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Only a DWORD value counts: any non-zero int is true, and a string such as "1" reads as
        /// false.
        /// </summary>
        public static bool GetBool(string setting)
        {
            bool value = false;

            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyText);

                if (key != null)
                {
                    var retrievedValue = key.GetValue(setting);
                    key.Close();
                    if (retrievedValue is int)
                    {
                        value = ((int)retrievedValue) != 0;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Stored as DWORD 1 or 0, the form GetBool reads back.
        /// </summary>
        public static void SetBool(string setting, bool value)
        {
            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyText);
                if (key != null)
                {
                    int intValue = value ? 1 : 0;
                    key.SetValue(setting, intValue);
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Returns 0 when the value is missing or is not a DWORD, so a stored 0 and an absent value
        /// look the same.
        /// </summary>
        public static int GetInt(string setting)
        {
            int value = 0;

            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyText);

                if (key != null)
                {
                    var retrievedValue = key.GetValue(setting);
                    key.Close();
                    if (retrievedValue is int)
                    {
                        value = (int)retrievedValue;
                    }
                }
            }
            return value;
        }

        public static void SetInt(string setting, int value)
        {
            if (!string.IsNullOrEmpty(ApplicationRegistry.Application))
            {
                RegistryKey key = global::Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyText);
                if (key != null)
                {
                    // An int is written as a DWORD.
                    key.SetValue(setting, value);
                    key.Close();
                }
            }
        }
    }
}
