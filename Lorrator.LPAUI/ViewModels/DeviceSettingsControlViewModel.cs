/*
 * Holds the per-device display options of the settings panel and their captions. Each caption
 * property reads the Text of an MLString field in the [MLClass] companion class each time it is
 * read.
 */
using TP.Library.MultiLingual;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// The per-device display choices of the settings panel. Hide-when-minimised is reported at
    /// once through HideWhenMinimizedEvent; the others are read when the settings are applied.
    /// </summary>
    public class DeviceSettingsControlViewModel
    {
        /// <summary>
        /// Subscribers receive the new value. When there are no subscribers, the change is only
        /// stored.
        /// </summary>
        public delegate void HideWhenMinimizedDelegate(bool hide);
        public event HideWhenMinimizedDelegate HideWhenMinimizedEvent;

        private bool hideWhenMinimized;

        public string DescriptionText { get { return DeviceSettingsControlViewModel_Language.DescriptionText.Text; } }
        public string ReasonText { get { return DeviceSettingsControlViewModel_Language.ReasonText.Text; } }
        public string ExtendedText { get { return DeviceSettingsControlViewModel_Language.ExtendedText.Text; } }
        public string HideWhenMinimizedText { get { return DeviceSettingsControlViewModel_Language.HideWhenMinimizedText.Text; } }

        public bool DescriptionRequired { get; set; }

        public bool ReasonRequired { get; set; }

        public bool ExtendedRequired { get; set; }

        public bool HideWhenMinimized
        {
            get { return hideWhenMinimized; }
            set
            {
                // The event fires only on a real change. For example, false to true raises it
                // once, and setting true again raises nothing.
                if (hideWhenMinimized != value)
                {
                    hideWhenMinimized = value;
                    HideWhenMinimizedEvent?.Invoke(value);
                }
            }
        }
    }

    [MLClass]
    public class DeviceSettingsControlViewModel_Language
    {
        internal static readonly MLString DescriptionText = new MLString("Show alarm descriptions");
        internal static readonly MLString ReasonText = new MLString("Show alarm reasons");
        internal static readonly MLString ExtendedText = new MLString("Show results");
        internal static readonly MLString HideWhenMinimizedText = new MLString("Hide when minimised");
    }
}
