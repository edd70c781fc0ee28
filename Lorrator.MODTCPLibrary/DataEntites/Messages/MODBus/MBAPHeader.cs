/*
 * Holds the four fields of a Modbus TCP MBAP header as plain properties, with no encoding or
 * decoding logic.
 */
namespace Lorrator.MODTCPLibrary.DataEntites.Messages.MODBus
{
   public class MBAPHeader
   {
      public ushort TransactionIdentifier {get;set;}
      public ushort ProtocolIdentifier {get;set;}
      public ushort Length { get; set; }
      public byte UnitIdentifier {get;set;}
   }
}
