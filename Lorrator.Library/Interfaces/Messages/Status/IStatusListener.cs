namespace Lorrator.Library.Interfaces.Messages.Status
{
	/// <summary>
	/// IStatusListener interface
	/// </summary>
	public interface IStatusListener
	{
		/// <summary>
		/// Device
		/// </summary>
		/// <param name="info"></param>
		void Device(object info);
	}
}
