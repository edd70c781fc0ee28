namespace Lorrator.LPAStatus.ViewModel
{
	using TP.Library.MultiLingual;

	[MLClassAttribute()]
    public class StatusViewModel_Language
    {
    	internal static readonly TP.Library.MultiLingual.MLString UnknownServerName = new TP.Library.MultiLingual.MLString("Unknown");
		internal static readonly TP.Library.MultiLingual.MLString ServerLabelText = new TP.Library.MultiLingual.MLString("Server");
    }

}
