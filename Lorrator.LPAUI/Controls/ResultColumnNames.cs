using TP.Library.MultiLingual;

namespace Lorrator.LPAUI.Controls
{
    /// <summary>
    /// A set of labels for the columns of the result view, in a class so they can be translated
    /// </summary>
    [MLClass]
    public class ResultColumnNames
    {
        private static readonly MLString testText = new MLString("Test");
        private static readonly MLString timeText = new MLString("Time");
        private static readonly MLString referenceText = new MLString("Reference");
        private static readonly MLString resultText = new MLString("Result");
        private static readonly MLString rhText = new MLString("RH %");
        /// <summary>
        /// The text is a translation key as written, so changing its wording changes the lookup and
        /// any existing translations.
        /// </summary>
        private static readonly MLString temperatureText = new MLString("Temp (°c)");

        public MLString TestText { get { return testText; } }
        public MLString TimeText { get { return timeText; } }
        public MLString ReferenceText { get { return referenceText; } }
        public MLString ResultText { get { return resultText; } }
        public MLString RHText { get { return rhText; } }
        public MLString TemperatureText { get { return temperatureText; } }
    }
}
