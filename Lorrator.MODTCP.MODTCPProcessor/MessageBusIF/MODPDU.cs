/*
 * Builds Modbus request frames from MODBusRequest objects and parses reply frames into
 * MODBusResponse objects. The request path turns a read or write into a unit byte plus a function
 * PDU, adding a CRC for any protocol but MODBus. The reply path reads either an RTU frame or an
 * MBAP-headed frame, maps the function code back to a read or write of a table type, and unpacks
 * register values as big-endian word pairs. Both paths use RTUCRC for the RTU checksum.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;

using System;
using System.Collections.Generic;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class MODPDU
    {
        /// <summary>
        /// Returns null for anything that is not a MODBusRequest, for a read of an unmapped type,
        /// and for writes other than Coils, HoldingRegisters or Registers.
        /// </summary>
        internal static byte[] Create(object obj, DeviceProtocol.ProtocolType protocolType)
        {
            byte[] fullPDU = null;

            if (obj is MODBusRequest)
            {
                MODBusRequest request = (MODBusRequest)obj;

                // function stays null for a type with no read code, which leaves fullPDU null.
                byte? function = null;
                if (request.Read)
                {
                    switch (request.Type)
                    {
                        case HardwareLayout.Function.Coils: function = 1; break;
                        case HardwareLayout.Function.DiscreteInputs: function = 2; break;
                        case HardwareLayout.Function.HoldingRegisters: function = 3; break;
                        case HardwareLayout.Function.Registers: function = 4; break;
                    }

                    if (function != null)
                    {
                        if (protocolType == DeviceProtocol.ProtocolType.MODBus)
                        {
                            // Read frame: unit, function, start high and low, quantity high and
                            // low. Example: unit 1, function 3, start 0x0010, quantity 2 gives 01
                            // 03 00 10 00 02. For MODBus nothing more is added here; other
                            // protocols get two CRC bytes.
                            fullPDU = new byte[6];
                        }
                        else
                        {
                            fullPDU = new byte[8];
                        }

                        fullPDU[0] = request.UnitID;
                        fullPDU[1] = function.Value;
                        fullPDU[2] = (byte)(request.Start >> 8);
                        fullPDU[3] = (byte)(request.Start & 0xFF);
                        fullPDU[4] = (byte)(request.Quantity >> 8);
                        fullPDU[5] = (byte)(request.Quantity & 0xFF);
                        if (protocolType != DeviceProtocol.ProtocolType.MODBus)
                        {
                            // The CRC covers every byte before the two CRC slots and is stored low
                            // byte first, then high byte.
                            ushort crc = RTUCRC.Calculate(fullPDU, 0, fullPDU.Length - 2);
                            fullPDU[6] = (byte)(crc & 0xFF);
                            fullPDU[7] = (byte)(crc >> 8);
                        }
                    }
                }
                else
                {
                    byte[] packet = null;

                    switch (request.Type)
                    {
                        case HardwareLayout.Function.Coils:
                            // A single value uses function 5 (write single coil) with the value
                            // sent as two big-endian bytes. Several values use function 15, eight
                            // coils to a byte.
                            if (request.Values != null && request.Values.Count == 1)
                            {
                                // Packet layout: function code, start high and low, value high and
                                // low; FillInBuffer writes the last four from index 1.
                                packet = new byte[5];
                                packet[0] = 5;
                                FillInBuffer(packet, 1, request.Start, request.Values[0]);
                            }
                            else
                            {
                                // Example: 10 coils need (10 + 7) / 8 = 2 data bytes, so the
                                // packet is 6 + 2 = 8 bytes: function, start, count, byte count
                                // and the two bit bytes.
                                packet = new byte[6 + (request.Values.Count + 7) / 8];
                                packet[0] = 15;
                                FillInBuffer(packet, 1, request.Start, request.Values, true);
                            }
                            break;
                        // A single holding register is written with function 6 (write single
                        // register); several as Registers below.
                        case HardwareLayout.Function.HoldingRegisters:
                            if (request.Values != null && request.Values.Count == 1)
                            {
                                packet = new byte[5];
                                packet[0] = 6;
                                FillInBuffer(packet, 1, request.Start, request.Values[0]);
                                break;
                            }
                            // With null Values the goto lands in Registers, whose null check
                            // leaves packet null, so the method returns null.
                            goto case HardwareLayout.Function.Registers;
                        // Writes for Registers use function 16 (write multiple registers); two bytes
                        // per value plus a 6-byte header of function, start, count and byte count.
                        case HardwareLayout.Function.Registers:
                            if (request.Values != null)
                            {
                                // Example: three values give 6 + 3 * 2 = 12 bytes, with byte count
                                // 6 written at packet index 5.
                                packet = new byte[6 + request.Values.Count * 2];
                                packet[0] = 16;
                                FillInBuffer(packet, 1, request.Start, request.Values);
                            }
                            break;
                    }
                    // packet is null for a type with no write case, so fullPDU stays null.
                    if (packet != null)
                    {
                        if (protocolType == DeviceProtocol.ProtocolType.MODBus)
                        {
                            // The unit ID goes in front of the packet, and for RTU two more bytes
                            // are reserved at the end for the CRC; a 12-byte register packet
                            // becomes a 15-byte frame.
                            fullPDU = new byte[1 + packet.Length];
                        }
                        else
                        {
                            fullPDU = new byte[1 + packet.Length + 2];
                        }
                        
                        fullPDU[0] = request.UnitID;
                        Array.Copy(packet, 0, fullPDU, 1, packet.Length);

                        if (protocolType != DeviceProtocol.ProtocolType.MODBus)
                        {
                            ushort crc = RTUCRC.Calculate(fullPDU, 0, fullPDU.Length - 2);
                            fullPDU[fullPDU.Length - 2] = (byte)(crc & 0xFF);
                            fullPDU[fullPDU.Length - 1] = (byte)(crc >> 8);
                        }
                    }
                }
            }

            return fullPDU;
        }

        /// <summary>
        /// Writes start and then one value as big-endian pairs at index through index + 3; the
        /// caller sizes the buffer.
        /// </summary>
        private static void FillInBuffer(byte[] bodyBuffer, int index, ushort start, ushort value)
        {
            bodyBuffer[index++] = (byte)(start >> 8);
            bodyBuffer[index++] = (byte)(start & 0xFF);
            bodyBuffer[index++] = (byte)(value >> 8);
            bodyBuffer[index++] = (byte)(value & 0xFF);
        }

        /// <summary>
        /// Writes start, the value count, a byte count and then the data; bytes selects bit packing
        /// for coils instead of two bytes per value.
        /// </summary>
        private static void FillInBuffer(byte[] bodyBuffer, int index, ushort start, List<ushort> values, bool bytes = false)
        {
            bodyBuffer[index++] = (byte)(start >> 8);
            bodyBuffer[index++] = (byte)(start & 0xFF);
            bodyBuffer[index++] = (byte)(values.Count >> 8);
            bodyBuffer[index++] = (byte)(values.Count & 0xFF);
            if (!bytes)
            {
                // The byte count is two bytes per value.
                bodyBuffer[index++] = (byte)(2 * values.Count);
                foreach (ushort value in values)
                {
                    bodyBuffer[index++] = (byte)(value >> 8);
                    bodyBuffer[index++] = (byte)(value & 0xFF);
                }
            }
            else
            {
                // One byte per eight coils, the first coil in the lowest bit; a non-zero value sets
                // its coil.
                bodyBuffer[index++] = (byte)((values.Count + 7) / 8);
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i] != 0)
                    {
                        // The buffer comes from new byte[], so its bit bytes start at zero and
                        // only set bits need OR-ing in; e.g. i = 9 sets bit 1 of the second data
                        // byte.
                        bodyBuffer[index + i / 8] |= (byte)(1 << (i % 8));
                    }
                }
            }

        }

        /// <summary>
        /// Parses a reply that begins at startIndex. RTU frames start with unit ID and function
        /// code. MODBus frames start with the 7-byte MBAP header, of which only the transaction ID
        /// is kept, and the function code sits at offset 7. Any other protocol yields a response
        /// marked as a CRC error with type Unknown and no further parsing.
        /// </summary>
        public static MODBusResponse Create(byte[] byteArray, int startIndex, DeviceProtocol.ProtocolType protocolType, bool downloading = false)
        {
            MODBusResponse response = new MODBusResponse();
            
            byte? function;
            switch (protocolType)
            {
                case DeviceProtocol.ProtocolType.RTU:
                    response.UnitID = byteArray[startIndex++];
                    function = byteArray[startIndex++];
                    break;
                case DeviceProtocol.ProtocolType.MODBus:
                    response.TransactionID = (ushort)((byteArray[startIndex] << 8) | byteArray[startIndex + 1]);
                    function = byteArray[startIndex + 7];
                    // After this, startIndex points at the first byte after the function code, the
                    // same place the RTU case reaches.
                    startIndex += 8;
                    break;
                default:
                    function = null;
                    response.CRCError = true;
                    response.Type = HardwareLayout.Function.Unknown;
                    break;
            }

            if (function != null)
            {
                switch (function)
                {
                    case 0x01:
                        response.Read = true;
                        response.Type = HardwareLayout.Function.Coils;
                        break;
                    case 0x02:
                        response.Read = true;
                        response.Type = HardwareLayout.Function.DiscreteInputs;
                        break;
                    case 0x03:
                        response.Read = true;
                        response.Type = HardwareLayout.Function.HoldingRegisters;
                        break;
                    case 0x04:
                        response.Read = true;
                        response.Type = HardwareLayout.Function.Registers;
                        break;
                    case 0x05:
                    case 0x0F:
                        response.Read = false;
                        response.Type = HardwareLayout.Function.Coils;
                        break;
                    case 0x06:
                    case 0x10:
                        response.Read = false;
                        response.Type = HardwareLayout.Function.HoldingRegisters;
                        break;
                    default:
                        // An exception reply sets the high bit of the function code and carries
                        // the exception code in the next byte. This case leaves Read and Type as
                        // the new response holds them, and other unmatched codes get Error 0.
                        if ((function & 0x80) != 0 && startIndex < byteArray.Length)
                        {
                            response.Error = byteArray[startIndex];
                        }
                        else
                        {
                            response.Error = 0;
                        }
                        break;
                }

                if (response.Read)
                {
                    int count;
                    // A download reply has byte count 0, so the count comes from the frame length:
                    // 3 header bytes, the 2 size bytes and 2 CRC bytes are taken off (an MBAP
                    // frame, with no CRC, is held to its bytes by the cap below). The first two
                    // data bytes hold a size in bytes, stored as a count of words.
                    if (downloading)
                    {
                        count = (byteArray.Length - 3 - 2 - 2) / 2;
                        startIndex++;
                        if (startIndex + 2 <= byteArray.Length)
                        {
                            response.DownloadStructureSize = ((byteArray[startIndex++] << 8) | byteArray[startIndex++]) / 2;
                        }
                        else
                        {
                            startIndex += 2;
                        }
                    }
                    else
                    {
                        // Halving the byte count gives the word count, e.g. byte count 6 gives 3
                        // values; a frame that ends before the byte count gives zero values.
                        count = startIndex < byteArray.Length ? byteArray[startIndex] >> 1 : 0;
                        startIndex++;
                    }
                    response.Values = new List<ushort>();
                    int index = startIndex;
                    // The count is capped at the whole 16-bit words left in the array, so a
                    // truncated frame yields fewer values instead of reading past the end. For
                    // example, 5 bytes left allow only 2 words. In RTU frames the trailing CRC
                    // bytes still count toward available.
                    int available = (byteArray.Length - index) / 2;
                    if (count > available)
                    {
                        count = available;
                    }
                    while (count-- > 0)
                    {
                        response.Values.Add((ushort)((byteArray[index++] << 8) | byteArray[index++]));
                    }
                }

                if (protocolType != DeviceProtocol.ProtocolType.MODBus)
                {
                    // RTU replies are checked over the whole array, CRC bytes included; MBAP
                    // frames carry no CRC.
                    response.CRCError = !RTUCRC.Check(byteArray, 0, byteArray.Length);
                }
                else
                {
                    response.CRCError = false;
                }
            }

            return response;
        }
    }
}
