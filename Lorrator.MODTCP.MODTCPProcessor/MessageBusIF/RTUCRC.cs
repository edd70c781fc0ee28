namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    /// <summary>
    /// CRC-16/MODBUS of an RTU frame (initial value 0xFFFF, reflected polynomial 0xA001); the CRC is
    /// sent low byte first.
    /// </summary>
    static class RTUCRC
    {
        internal static ushort Calculate(byte[] buffer, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int index = offset; index < offset + length; index++)
            {
                crc ^= buffer[index];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
                }
            }
            return crc;
        }

        /// <summary>
        /// True when the frame, its two CRC bytes included, gives a CRC of 0.
        /// </summary>
        internal static bool Check(byte[] buffer, int offset, int length)
        {
            return length >= 2 && Calculate(buffer, offset, length) == 0;
        }
    }
}
