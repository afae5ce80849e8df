// Stand-in for the HslCommunication library: the Modbus CRC-16 that requests and replies carry.
using System;

namespace HslCommunication.Core
{
    /// <summary>
    /// Modbus CRC-16 (polynomial 0xA001 reflected, start 0xFFFF), sent low byte first.
    /// </summary>
    public static class Crc16
    {
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// The frame followed by its CRC.
        /// </summary>
        public static byte[] Append(byte[] frame)
        {
            byte[] result = new byte[frame.Length + 2];
            Array.Copy(frame, result, frame.Length);
            ushort crc = Compute(frame, frame.Length);
            result[frame.Length] = (byte)crc;
            result[frame.Length + 1] = (byte)(crc >> 8);
            return result;
        }

        /// <summary>
        /// True when the last two of the first count bytes are the CRC of the bytes before them.
        /// </summary>
        public static bool Check(byte[] frame, int count)
        {
            if (count < 3)
            {
                return false;
            }
            ushort crc = Compute(frame, count - 2);
            return frame[count - 2] == (byte)crc && frame[count - 1] == (byte)(crc >> 8);
        }
    }
}
