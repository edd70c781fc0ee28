/*
 * Declares a MODTCPMessage class that has no members or behavior.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCPLibrary.MODTCP
{
   public class MODTCPMessage
   {
   }
}
