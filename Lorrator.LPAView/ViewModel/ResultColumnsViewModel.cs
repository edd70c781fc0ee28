/*
 * Supplies the translatable Machine, Test and Type column headers for one results table. The
 * header texts are static, so every instance shares them. After Initialise, any change in the
 * language controller re-raises all properties so the headers are read again in the new language.
 */
namespace Lorrator.LPAView.ViewModel
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using TP.Library.MultiLingual;

    [MLClass]
    public class ResultColumnsViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region MLString properties

        /// <summary>
        /// Because this is static, every results table shows the same MLString instance for this
        /// header.
        /// </summary>
        private static readonly MLString machineText = new MLString("Machine");
        public MLString MachineText
        {
            get { return machineText; }
        }

        private static readonly MLString testText = new MLString("Test");
        public MLString TestText
        {
            get { return testText; }
        }

        private static readonly MLString typeText = new MLString("Type");
        public MLString TypeText
        {
            get { return typeText; }
        }

        public void Initialise()
        {
            // Headers follow language changes only after this is called.
            // Held weakly, so the columns of a rebuilt device list are not kept alive by the controller.
            PropertyChangedEventManager.AddHandler(MultiLingualController.Instance, LanguageChanged, string.Empty);
        }



        private void LanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null name signals that every property changed, so all three headers are fetched
            // again.
            NotifyPropertyChanged(null);
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
