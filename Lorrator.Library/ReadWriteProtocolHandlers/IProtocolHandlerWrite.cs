using System;

namespace Lorrator.Library.ReadWriteProtocolHandlers
{
	/// <summary>
	/// IProtocolHandlerWrite
	/// </summary>
	public interface IProtocolHandlerWrite
	{
		/// <summary>
		/// BeginWrite
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		IAsyncResult BeginWrite(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
	}
}
