/*
 * Exposes one translatable "Machine" label. It comes from a static field, so every instance
 * returns the same MLString.
 */
namespace LPAView.Models
{
    using TP.Library.MultiLingual;

    [MLClass]
    public class ResultsColumnModel
    {
        private static readonly MLString machineText = new MLString("Machine");

        public MLString MachineText
        {
            get { return ResultsColumnModel.machineText; }
        }

        public ResultsColumnModel()
        {
        }
    }
}
