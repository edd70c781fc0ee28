using System;
using TP.Library.Database;

namespace Lorrator.Library.Database
{
	/// <summary>
	/// Capture information necessary for counting.
	/// This class could be subclassed to record project specific details.
	/// </summary>
	[Serializable]
	public class CustomerInfoCounting 
	{
		#region Variables

		/// <summary>
		/// Summary: "Notes"
		/// Full Name: "Notes";
		/// </summary>
		public string Notes { get; set; }

		/// <summary>
		/// Summary: "FailureID"
		/// Full Name: "FailureID";
		/// </summary>
		public int? FailureID { get; set; }
		#endregion

		#region Class creation/destruction

		/// <summary>
		/// Create an empty CustomerInfo
		/// </summary>
		public CustomerInfoCounting()
		{
		}

		#endregion
	}
}
