/*
 * Holds the two shared data models as static properties; CreateInstance replaces both with new
 * instances and must run before they are read.
 */
namespace Lorrator.LPAStatus.DataModel
{
	public static class DataModelLocator
	{
		public static ServiceDiscoveryDataModel ServiceDiscoveryDataModel { get; set; }

		public static ServiceStatusDataModel ServiceStatusDataModel { get; set; }

		public static void CreateInstance()
		{
			ServiceDiscoveryDataModel = new ServiceDiscoveryDataModel();
			ServiceStatusDataModel = new ServiceStatusDataModel();
		}
	}
}
