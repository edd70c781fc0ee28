using Lorrator.Library.DataEntities.Messages.Test;

namespace Lorrator.Library.Interfaces.Messages.Test
{
	/// <summary>
	/// ITest interface
	/// </summary>
	public interface ITest
	{
		/// <summary>
		/// ProcessTestMessage
		/// </summary>
		/// <param name="message"></param>
		void ProcessTestMessage(TestMessage message);
	}

}
