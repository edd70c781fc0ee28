/*
 * Carries no state or behaviour; DataModelLocator.CreateInstance creates the shared instance.
 */
namespace Lorrator.LPAView.Models
{
    public class ServiceStatusDataModel
    {
        public ServiceStatusDataModel()
        {
        }
    }
}
