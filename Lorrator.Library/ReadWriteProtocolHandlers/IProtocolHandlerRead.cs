using System;

namespace Lorrator.Library.ReadWriteProtocolHandlers
{
	/// <summary>
	/// IProtocolHandlerRead
	/// </summary>
	public interface IProtocolHandlerRead
	{
		/// <summary>
		/// BeginRead
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		IAsyncResult BeginRead(byte[] buffer, int offset, int size, AsyncCallback callback, object state);
	}
}
