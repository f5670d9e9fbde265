namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// RequestLength and ResponseLength give the byte sizes that FillRequest and FillResponse write
    /// starting at offset, so the caller must size the buffers to fit.
    /// </summary>
    public interface IModbusCommand
    {
        int RequestLength { get; }
        int ResponseLength { get; }

        void FillRequest( byte[] request, int offset);
        object ParseResponse( byte[] response, int offset);
        object ApplyTo( ModbusModel model);

        void FillResponse( byte[] response, int offset, object value);
    }
    /// <summary>
    /// Wrapped exposes the inner command that this framing layer surrounds.
    /// </summary>
    public interface IModbusWrapper : IModbusCommand
    {
        IModbusCommand Wrapped { get; }
    }
    public interface IModbusProtocol
    {
        /// <summary>
        /// Wrap adds protocol framing around a command, and Parse rebuilds a framed command from
        /// raw request bytes.
        /// </summary>
        IModbusWrapper Wrap(IModbusCommand wrapped);
        IModbusWrapper Parse(byte[] request, int offset);
    }
}
