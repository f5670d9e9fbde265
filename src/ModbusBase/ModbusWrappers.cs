/*
 * Two framings around an IModbusCommand, one for each Modbus transport. Both are used by the
 * master (FillRequest, ParseResponse) and by the slave (FillResponse), and both pass ApplyTo
 * straight to the wrapped command. The TCP framing puts a 6-byte header before the command, and
 * the RTU framing appends a 2-byte CRC after it.
 */
namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// MBAP header before the command: transaction id, protocol id 0, and the length of what
    /// follows.
    /// </summary>
    public class ModbusTCPWrapper : IModbusWrapper
    {
        readonly int transactionId;

        public ModbusTCPWrapper(IModbusCommand wrapped, int transactionId)
        {
            Wrapped = wrapped;
            this.transactionId = transactionId;
        }

        public IModbusCommand Wrapped { get; private set; }
        /// <summary>
        /// For example, a read request is 6 + 6 = 12 bytes, and a reply for two holding registers
        /// is 6 + 7 = 13.
        /// </summary>
        public int RequestLength { get { return 6 + Wrapped.RequestLength; } }
        public int ResponseLength { get { return 6 + Wrapped.ResponseLength; } }

        public void FillRequest(byte[] request, int offset)
        {
            FillHeader(request, offset, Wrapped.RequestLength);
            Wrapped.FillRequest(request, offset + 6);
        }

        public object ParseResponse(byte[] response, int offset)
        {
            Assert.Equal(ModbusHelper.GetUShort(response, offset), transactionId, "TransactionId mismatch {0} expected:{1}");
            Assert.Equal(ModbusHelper.GetUShort(response, offset + 2), 0, "ProtocolId mismatch {0} expected:{1}");
            // The header's length field counts the bytes after the header, slave byte included, so
            // it must equal the wrapped reply length, for example 7 for two registers.
            Assert.Equal(ModbusHelper.GetUShort(response, offset + 4), Wrapped.ResponseLength, "ResponseLength mismatch {0} expected:{1}");
            return Wrapped.ParseResponse(response, offset + 6);
        }

        public object ApplyTo(ModbusModel model)
        {
            return Wrapped.ApplyTo(model);
        }

        public void FillResponse(byte[] response, int offset, object value)
        {
            FillHeader(response, offset, Wrapped.ResponseLength);
            Wrapped.FillResponse(response, offset + 6, value);
        }

        void FillHeader(byte[] data, int offset, int length)
        {
            ModbusHelper.SetUShort(data, offset, transactionId);
            ModbusHelper.SetUShort(data, offset + 2, 0);
            ModbusHelper.SetUShort(data, offset + 4, length);
        }
    }

    /// <summary>
    /// The command followed by its CRC-16, low byte first.
    /// </summary>
    public class ModbusRTUWrapper : IModbusWrapper
    {
        public ModbusRTUWrapper(IModbusCommand wrapped)
        {
            Wrapped = wrapped;
        }

        public IModbusCommand Wrapped { get; private set; }
        public int RequestLength { get { return Wrapped.RequestLength + 2; } }
        public int ResponseLength { get { return Wrapped.ResponseLength + 2; } }

        public void FillRequest(byte[] request, int offset)
        {
            Wrapped.FillRequest(request, offset);
            FillCRC(request, offset, Wrapped.RequestLength);
        }

        public object ParseResponse(byte[] response, int offset)
        {
            // The CRC is taken over the command bytes and compared with the two bytes right after
            // them, read low byte first; a bad CRC is refused before the command's own checks.
            ushort crc = ModbusHelper.CRC16(response, offset, Wrapped.ResponseLength);
            Assert.Equal(crc, ModbusHelper.GetUShortLittleEndian(response, offset + Wrapped.ResponseLength), "CRC mismatch {0:X4} expected {1:X4}");
            return Wrapped.ParseResponse(response, offset);
        }

        public object ApplyTo(ModbusModel model)
        {
            return Wrapped.ApplyTo(model);
        }

        public void FillResponse(byte[] response, int offset, object value)
        {
            Wrapped.FillResponse(response, offset, value);
            FillCRC(response, offset, Wrapped.ResponseLength);
        }

        static void FillCRC(byte[] data, int offset, int count)
        {
            ushort crc = ModbusHelper.CRC16(data, offset, count);
            // Low byte first: a CRC of 0x1234 is written as 0x34, 0x12; the buffer needs room for
            // count + 2 bytes from offset.
            data[offset + count] = (byte)crc;
            data[offset + count + 1] = (byte)(crc >> 8);
        }
    }
}
