/*
 * Static conversions for Modbus frames, holding no state: a checksum over a byte range, 16-bit
 * values read in either byte order or written high byte first, and floats rebuilt from register
 * pairs.
 */
using System;

namespace BIMS_HardwareDevice.ModbusBase
{
    public static class ModbusHelper
    {
        /// <summary>
        /// CRC-16/Modbus of count bytes from offset; RTU frames carry it low byte first.
        /// </summary>
        public static ushort CRC16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            // Each byte is xored into the running value from 0xFFFF and shifted out bit by bit,
            // xoring 0xA001 whenever a 1 drops off; count 0 returns 0xFFFF.
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static ushort GetUShort(byte[] data, int offset)
        {
            return GetUShort(data[offset], data[offset + 1]);
        }

        public static ushort GetUShort(byte hi, byte lo)
        {
            return (ushort)((hi << 8) | lo);
        }

        public static ushort GetUShortLittleEndian(byte[] data, int offset)
        {
            // The byte order is reversed, so bytes 0x34, 0x12 give 0x1234.
            return GetUShort(data[offset + 1], data[offset]);
        }

        /// <summary>
        /// Only the low 16 bits are kept, so 0x12345 stores 0x23 then 0x45.
        /// </summary>
        public static void SetUShort(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        /// <summary>
        /// Each pair of registers is one IEEE float, the first register holding the high word.
        /// </summary>
        public static float[] UshortToFloats(ushort[] registers)
        {
            // An odd last register is dropped, so five registers give two floats.
            var result = new float[registers.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                int bits = (registers[2 * i] << 16) | registers[2 * i + 1];
                result[i] = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
            }
            return result;
        }
    }
}
