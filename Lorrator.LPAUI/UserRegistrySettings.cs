using Lorrator.Library.Registry;
using Lorrator.LPParticles.ParticleInfo;

namespace Lorrator.LPAUI
{
    /// <summary>
    /// The user's choices, kept under HKCU\SOFTWARE\Lorrator\&lt;application&gt;; set
    /// ApplicationRegistry.Application before ReadSettings. The properties hold the values in
    /// memory; only ReadSettings and WriteSettings touch the registry.
    /// </summary>
    public static class UserRegistrySettings
    {
        public static ThemeSelection Theme { get; set; }

        /// <summary>
        /// The Translation text of the chosen language; null until one has been chosen.
        /// </summary>
        public static string Language { get; set; }

        public static Format ResultFormat { get; set; }

        public static bool HideWhenMinimised { get; set; }

        public static bool Description { get; set; }

        public static bool Reason { get; set; }

        public static bool Extended { get; set; }

        public static void ReadSettings()
        {
            Theme = (ThemeSelection)CurrentUserRegistry.GetInt("Theme");
            Language = CurrentUserRegistry.GetString("Language");
            ResultFormat = (Format)CurrentUserRegistry.GetInt("ResultFormat");
            HideWhenMinimised = CurrentUserRegistry.GetBool("HideWhenMinimised");
            Description = CurrentUserRegistry.GetBool("Description");
            Reason = CurrentUserRegistry.GetBool("Reason");
            Extended = CurrentUserRegistry.GetBool("Extended");
        }

        public static void WriteSettings()
        {
            CurrentUserRegistry.SetInt("Theme", (int)Theme);
            if (Language != null)
            {
                CurrentUserRegistry.SetString("Language", Language);
            }
            CurrentUserRegistry.SetInt("ResultFormat", (int)ResultFormat);
            CurrentUserRegistry.SetBool("HideWhenMinimised", HideWhenMinimised);
            CurrentUserRegistry.SetBool("Description", Description);
            CurrentUserRegistry.SetBool("Reason", Reason);
            CurrentUserRegistry.SetBool("Extended", Extended);
        }
    }
}
