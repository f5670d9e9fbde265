/*
 * Interface for a scanner: Append takes received bytes, and Scan returns a decoded wrapper.
 */
namespace BIMS_HardwareDevice.ModbusBase
{
    public interface IModbusScanner
    {
        void Append(byte[] data, int offset, int count);
        IModbusWrapper Scan();
    }
}
