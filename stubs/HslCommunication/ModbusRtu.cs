// Stand-in for the HslCommunication library: a Modbus RTU client for holding registers.
using System;
using HslCommunication.Core;
using HslCommunication.Serial;

namespace HslCommunication.ModBus
{
    /// <summary>
    /// Modbus RTU master that talks to station 1.
    /// </summary>
    public class ModbusRtu : SerialBase
    {
        private const byte Station = 1;

        /// <summary>
        /// Reads length holding registers (function 03) from the decimal address. Never throws.
        /// </summary>
        public OperateResult<ushort[]> ReadUInt16(string address, ushort length)
        {
            ushort start;
            if (!ushort.TryParse(address, out start))
            {
                return new OperateResult<ushort[]>("Bad address: " + address);
            }
            byte[] request = Crc16.Append(new byte[] { Station, 0x03, (byte)(start >> 8), (byte)start, (byte)(length >> 8), (byte)length });
            int expected = 5 + 2 * length;
            // Whole when the full reply is in, or a five-byte exception reply.
            OperateResult<byte[]> read = SendAndReceive(request, (reply, count) =>
                count >= expected || (count >= 5 && (reply[1] & 0x80) != 0));
            if (!read.IsSuccess)
            {
                return new OperateResult<ushort[]>(read.Message);
            }
            byte[] frame = read.Content;
            if (!Crc16.Check(frame, frame.Length))
            {
                return new OperateResult<ushort[]>("CRC check failed");
            }
            if (frame[0] != Station)
            {
                return new OperateResult<ushort[]>("Reply from station " + frame[0]);
            }
            if (frame[1] != 0x03)
            {
                return new OperateResult<ushort[]>("Exception reply, function " + frame[1] + ", code " + frame[2]);
            }
            if (frame[2] != 2 * length || frame.Length != expected)
            {
                return new OperateResult<ushort[]>("Byte count " + frame[2] + " for " + length + " registers");
            }
            ushort[] values = new ushort[length];
            for (int i = 0; i < length; i++)
            {
                values[i] = (ushort)((frame[3 + 2 * i] << 8) | frame[4 + 2 * i]);
            }
            return new OperateResult<ushort[]>(values);
        }
    }
}
