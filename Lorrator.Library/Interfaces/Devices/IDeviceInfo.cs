using System.Net;
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.Library.Interfaces.Devices
{
	/// <summary>
	/// DevcieInfo definitions. This could be optional for setups which only have 1 instance of each device type.
	/// </summary>
	public interface IDeviceInfo
	{
		/// <summary>
		/// EquipmentAddress
		/// </summary>
		IPAddress EquipmentAddress { get; }

		/// <summary>
		/// DeviceID
		/// </summary>
		uint DeviceID { get; }

		/// <summary>
		/// Protocol
		/// </summary>
		DeviceProtocol.ProtocolType Protocol { get; }
	}
}
