/*
 * Turns each typed read into a command and lets the protocol wrap it in its framing. It then
 * writes the full request and parses the reply through the wrapper, which checks the framing
 * before the command's own fields.
 */
using System;

namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// Sends one framed read at a time over the stream and parses the reply; Dispose disposes the
    /// stream.
    /// </summary>
    public class ModbusMaster : IDisposable
    {
        readonly IModbusStream stream;
        readonly IModbusProtocol protocol;

        public ModbusMaster(IModbusStream stream, IModbusProtocol protocol)
        {
            this.stream = stream;
            this.protocol = protocol;
        }

        public bool[] ReadCoils(byte slave, ushort address, ushort count)
        {
            return (bool[])Execute(new ModbusReadCoils(slave, address, count));
        }

        public bool[] ReadInputs(byte slave, ushort address, ushort count)
        {
            return (bool[])Execute(new ModbusReadInputs(slave, address, count));
        }

        public ushort[] ReadHoldingRegisters(byte slave, ushort address, ushort count)
        {
            return (ushort[])Execute(new ModbusReadHoldingRegisters(slave, address, count));
        }

        object Execute(IModbusCommand command)
        {
            var wrapper = protocol.Wrap(command);
            // The reply buffer is sized by the wrapper from the command's Count before anything is
            // read, and ParseResponse checks the bytes against that expectation.
            var request = new byte[wrapper.RequestLength];
            wrapper.FillRequest(request, 0);
            stream.Write(request);
            var response = new byte[wrapper.ResponseLength];
            stream.Read(response);
            return wrapper.ParseResponse(response, 0);
        }

        public void Dispose()
        {
            Disposer.Dispose(stream);
        }
    }
}
