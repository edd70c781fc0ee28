/*
 * Offers the settings panel's result format choice: the label text, the names of the Format enum
 * values as the list, and the chosen position in that list.
 */
using System;
using TP.Library.MultiLingual;
using Lorrator.LPParticles.ParticleInfo;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// The result format choice of the settings panel; SelectedResultFormat is a Format value.
    /// </summary>
    public class ResultFormatSelectionControlViewModel
    {
        public string ResultFormatText
        {
            get { return ResultFormatSelectionControlViewModel_Language.ResultFormatText.Text; }
        }

        public string[] AvailableResultFormats
        {
            // A new array of names is built on every read.
            get { return Enum.GetNames(typeof(Format)); }
        }

        public int SelectedResultFormat { get; set; }
    }

    [MLClass]
    public class ResultFormatSelectionControlViewModel_Language
    {
        internal static readonly MLString ResultFormatText = new MLString("Result format");
    }
}
