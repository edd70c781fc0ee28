/*
 * Holds the application's shared models in static properties; CreateInstance must run before
 * Initialise, since Initialise calls into ResultModel, which is null until created.
 */
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor;

namespace Lorrator.LPAView.Models
{
    public static class DataModelLocator
    {
        #region Properties
        public static ServiceDiscoveryDataModel ServiceDiscoveryDataModel { get; set; }

        public static ResultModel ResultModel { get; set; }

        public static ServiceStatusDataModel ServiceStatusDataModel { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Each call replaces all three models with new instances.
        /// </summary>
        public static void CreateInstance()
        {
            ResultModel = new ResultModel();
            ServiceDiscoveryDataModel = new ServiceDiscoveryDataModel();
            ServiceStatusDataModel = new ServiceStatusDataModel();
        }
        #endregion

        #region Public Methods
        public static void Initialise()
        {
            ResultModel.Initialise();
        }
        #endregion
    }
}
