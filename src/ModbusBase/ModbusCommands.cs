/*
 * Modbus read requests for function codes 1, 2 and 3, used from both sides of the link. A master
 * fills the 6-byte request from a command and checks the reply with ParseResponse. A slave
 * rebuilds the command from request bytes with ModbusParser.Parse, reads the answer from a
 * ModbusModel with ApplyTo and writes it with FillResponse. The lengths here cover the command
 * alone; wrappers add the TCP header or the RTU CRC around them.
 */
namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// A read request: slave, function code, start address and count (6 bytes); the response is
    /// slave, function code, byte count and the data.
    /// </summary>
    public abstract class ModbusReadCommand : IModbusCommand
    {
        public byte Slave { get; private set; }
        public byte Code { get; private set; }
        public ushort Address { get; private set; }
        public ushort Count { get; private set; }

        protected ModbusReadCommand(byte code, byte slave, ushort address, ushort count)
        {
            Code = code;
            Slave = slave;
            Address = address;
            Count = count;
        }

        public int RequestLength { get { return 6; } }
        /// <summary>
        /// For example, ten coils pack into (10 + 7) / 8 = 2 data bytes, so the reply is 5 bytes;
        /// three registers take 6 data bytes, so the reply is 9.
        /// </summary>
        public int ResponseLength { get { return 3 + DataLength; } }
        protected abstract int DataLength { get; }

        public void FillRequest(byte[] request, int offset)
        {
            request[offset] = Slave;
            request[offset + 1] = Code;
            ModbusHelper.SetUShort(request, offset + 2, Address);
            ModbusHelper.SetUShort(request, offset + 4, Count);
        }

        public object ParseResponse(byte[] response, int offset)
        {
            // An exception reply carries the function code with bit 0x80 set (0x83 for code 3) and
            // the exception code in byte 2. It is checked before the asserts, so it is reported as
            // a Modbus exception rather than as a code mismatch.
            if (response[offset + 1] == (Code | 0x80))
                Thrower.Throw("Modbus exception {0} for function code {1}", response[offset + 2], Code);
            Assert.Equal(response[offset], Slave, "Slave mismatch {0} expected {1}");
            Assert.Equal(response[offset + 1], Code, "Function code mismatch {0} expected {1}");
            // The byte count must match the one derived from Count, so a reply for another
            // quantity is refused before any data is parsed.
            Assert.Equal(response[offset + 2], DataLength, "Byte count mismatch {0} expected {1}");
            return ParseData(response, offset + 3);
        }

        /// <summary>
        /// The slave-side mirror of ParseResponse: value must be the array that ApplyTo returned
        /// for this command.
        /// </summary>
        public void FillResponse(byte[] response, int offset, object value)
        {
            response[offset] = Slave;
            response[offset + 1] = Code;
            response[offset + 2] = (byte)DataLength;
            FillData(response, offset + 3, value);
        }

        public abstract object ApplyTo(ModbusModel model);
        protected abstract object ParseData(byte[] data, int offset);
        protected abstract void FillData(byte[] data, int offset, object value);
    }

    /// <summary>
    /// Bits travel packed eight to a byte, the first bit in the lowest position.
    /// </summary>
    public abstract class ModbusReadBits : ModbusReadCommand
    {
        protected ModbusReadBits(byte code, byte slave, ushort address, ushort count)
            : base(code, slave, address, count)
        {
        }

        protected override int DataLength { get { return (Count + 7) / 8; } }

        /// <summary>
        /// Reads addresses Address to Address + Count - 1 from the model, one bit each; the address
        /// is cast to ushort, so it wraps past 65535.
        /// </summary>
        public override object ApplyTo(ModbusModel model)
        {
            var bits = new bool[Count];
            for (int i = 0; i < Count; i++)
                bits[i] = Get(model, (ushort)(Address + i));
            return bits;
        }

        protected abstract bool Get(ModbusModel model, ushort address);

        protected override object ParseData(byte[] data, int offset)
        {
            var bits = new bool[Count];
            // Bit i sits in byte i / 8 at position i % 8: bit 10 is in byte 1 under mask 0x04.
            for (int i = 0; i < Count; i++)
                bits[i] = (data[offset + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        protected override void FillData(byte[] data, int offset, object value)
        {
            var bits = (bool[])value;
            // The data bytes are cleared first because the next loop only sets bits and never
            // clears them.
            for (int i = 0; i < DataLength; i++)
                data[offset + i] = 0;
            for (int i = 0; i < Count; i++)
                if (bits[i]) data[offset + i / 8] |= (byte)(1 << (i % 8));
        }
    }

    /// <summary>
    /// Function code 1: outputs (DO).
    /// </summary>
    public class ModbusReadCoils : ModbusReadBits
    {
        public ModbusReadCoils(byte slave, ushort address, ushort count) : base(1, slave, address, count) { }

        protected override bool Get(ModbusModel model, ushort address) { return model.GetDO(Slave, address); }
    }

    /// <summary>
    /// Function code 2: inputs (DI).
    /// </summary>
    public class ModbusReadInputs : ModbusReadBits
    {
        public ModbusReadInputs(byte slave, ushort address, ushort count) : base(2, slave, address, count) { }

        protected override bool Get(ModbusModel model, ushort address) { return model.GetDI(Slave, address); }
    }

    /// <summary>
    /// Function code 3: holding registers (WO), two bytes each, high byte first.
    /// </summary>
    public class ModbusReadHoldingRegisters : ModbusReadCommand
    {
        public ModbusReadHoldingRegisters(byte slave, ushort address, ushort count) : base(3, slave, address, count) { }

        protected override int DataLength { get { return 2 * Count; } }

        public override object ApplyTo(ModbusModel model)
        {
            var registers = new ushort[Count];
            for (int i = 0; i < Count; i++)
                registers[i] = model.GetWO(Slave, (ushort)(Address + i));
            return registers;
        }

        protected override object ParseData(byte[] data, int offset)
        {
            var registers = new ushort[Count];
            for (int i = 0; i < Count; i++)
                registers[i] = ModbusHelper.GetUShort(data, offset + 2 * i);
            return registers;
        }

        protected override void FillData(byte[] data, int offset, object value)
        {
            var registers = (ushort[])value;
            for (int i = 0; i < Count; i++)
                ModbusHelper.SetUShort(data, offset + 2 * i, registers[i]);
        }
    }

    public static class ModbusParser
    {
        /// <summary>
        /// Rebuilds a request from its slave byte at offset; an unsupported function code throws.
        /// </summary>
        public static IModbusCommand Parse(byte[] request, int offset)
        {
            // Reads the fixed 6-byte layout that FillRequest writes: slave, code, then address and
            // count as two-byte values.
            byte slave = request[offset];
            byte code = request[offset + 1];
            ushort address = ModbusHelper.GetUShort(request, offset + 2);
            ushort count = ModbusHelper.GetUShort(request, offset + 4);
            // Only codes 1, 2 and 3 give a command. The command carries the request's own slave,
            // address and count, so its reply lengths follow from them.
            switch (code)
            {
                case 1:
                    return new ModbusReadCoils(slave, address, count);
                case 2:
                    return new ModbusReadInputs(slave, address, count);
                case 3:
                    return new ModbusReadHoldingRegisters(slave, address, count);
            }
            Thrower.Throw("Unsupported function code {0}", code);
            return null;
        }
    }
}
