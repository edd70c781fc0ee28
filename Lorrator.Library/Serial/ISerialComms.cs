using System.IO.Ports;

namespace Lorrator.Library.Serial
{
	/// <summary>
	/// Serial support interfaces, both client and library sided.
	/// </summary>
	public interface ISerialDataCallbackIF
	{
		/// <summary>
		/// DataRead.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="receivedData"></param>
		/// <param name="receivedDataLength"></param>
		void DataRead(SerialComms stream, object receivedData, int receivedDataLength);

		/// <summary>
		/// ReadFailed
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="reason"></param>
		void ReadFailed(SerialComms stream, string reason);

		/// <summary>
		/// WriteFailed
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="reason"></param>
		void WriteFailed(SerialComms stream, string reason);

	}

    /// <summary>
    /// ISerialIF
    /// </summary>
    public interface ISerialIF : ISerialDataCallbackIF
	{
		/// <summary>
		/// ConnectFailed.
		/// </summary>
		/// <param name="stream"></param>
		void ConnectFailed(SerialComms stream, string reason);

		/// <summary>
		/// ConnectComplete.
		/// </summary>
		/// <param name="stream"></param>
		void ConnectComplete(SerialComms stream);

	}
}
