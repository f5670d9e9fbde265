/*
 * Declares the Modbus command abstractions and an in-memory store of signal values. A command
 * knows its request and response lengths, writes and parses byte buffers at an offset, and can
 * apply itself to a ModbusModel. A protocol either wraps a command or parses a request into a
 * wrapper. ModbusModel keeps every signal value in one locked dictionary, keyed by type, slave and
 * address.
 */
namespace BIMS_HardwareDevice.ModbusBase
{
    public interface IModbusCommand
    {
        int RequestLength { get; }
        int ResponseLength { get; }

        void FillRequest( byte[] request, int offset);
        object ParseResponse( byte[] response, int offset);
        object ApplyTo( ModbusModel model);

        void FillResponse( byte[] response, int offset, object value);
    }
    public interface IModbusWrapper : IModbusCommand
    {
        IModbusCommand Wrapped { get; }
    }
    public interface IModbusProtocol
    {
        IModbusWrapper Wrap(IModbusCommand wrapped);
        IModbusWrapper Parse(byte[] request, int offset);
    }
}
namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// The slave's data: one value per signal type, slave and address; unset values read as 0.
    /// </summary>
    public class ModbusModel
    {
        /// <summary>
        /// Every getter and setter shares this dictionary. Each access takes a lock on it, so calls
        /// from several threads never touch it at the same time.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<long, ushort> values = new System.Collections.Generic.Dictionary<long, ushort>();

        public bool GetDI(byte slave, ushort address) { return Get(ModbusIoType.DI, slave, address) != 0; }
        public void SetDI(byte slave, ushort address, bool value) { Set(ModbusIoType.DI, slave, address, (ushort)(value ? 1 : 0)); }
        public bool GetDO(byte slave, ushort address) { return Get(ModbusIoType.DO, slave, address) != 0; }
        public void SetDO(byte slave, ushort address, bool value) { Set(ModbusIoType.DO, slave, address, (ushort)(value ? 1 : 0)); }
        public ushort GetWO(byte slave, ushort address) { return Get(ModbusIoType.WO, slave, address); }
        public void SetWO(byte slave, ushort address, ushort value) { Set(ModbusIoType.WO, slave, address, value); }

        ushort Get(ModbusIoType type, byte slave, ushort address)
        {
            ushort value;
            lock (values) values.TryGetValue(Key(type, slave, address), out value);
            return value;
        }

        void Set(ModbusIoType type, byte slave, ushort address, ushort value)
        {
            lock (values) values[Key(type, slave, address)] = value;
        }

        static long Key(ModbusIoType type, byte slave, ushort address)
        {
            // Packs the three fields into separate bit ranges: the address in bits 0-15, the slave
            // in bits 16-23, and the type from bit 24 up. For example, DO, slave 1 and address 5
            // give 0x1010005, so equal addresses on different slaves or types never share a key.
            return ((long)type << 24) | ((long)slave << 16) | address;
        }
    }
}
