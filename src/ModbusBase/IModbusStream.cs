/*
 * Disposable byte transport: Write sends a buffer, and Read fills the buffer it is given.
 */
namespace BIMS_HardwareDevice.ModbusBase
{
    public interface IModbusStream : System.IDisposable
    {
        void Write(byte[] data);
        void Read( byte[] data);
    }
}
