/*
 * Checks the Modbus layer end to end: request framing for RTU and TCP, a master reading a slave
 * model over a loopback socket and over an in-memory RTU line, and the rejection of bad frames.
 * Both slave sides follow the same path: a parsed request is applied to a ModbusModel, and its
 * result is written into a response buffer sized by ResponseLength, which the master then parses.
 * Protocol objects keep state between Wrap calls, because the TCP transaction id advances with
 * each wrapped request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BIMS_HardwareDevice.ModbusBase;
using Xunit;

namespace BIMS_HardwareDevice.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// A serial line in memory: each request is answered by the slave side of the RTU protocol.
        /// </summary>
        class RtuSlaveStream : IModbusStream
        {
            readonly ModbusModel model;
            byte[] pending = new byte[0];
            public RtuSlaveStream(ModbusModel model) { this.model = model; }

            public void Write(byte[] data)
            {
                IModbusWrapper request = new ModbusRTUProtocol().Parse(data, 0);
                pending = new byte[request.ResponseLength];
                request.FillResponse(pending, 0, request.ApplyTo(model));
            }

            public void Read(byte[] data) { Array.Copy(pending, data, data.Length); }
            public void Dispose() { }
        }

        [Fact]
        public void RtuAndTcpRequestsCarryTheirFraming()
        {
            var rtu = new ModbusRTUProtocol().Wrap(new ModbusReadHoldingRegisters(1, 0, 10));
            var frame = new byte[rtu.RequestLength];
            rtu.FillRequest(frame, 0);
            // Slave 1, function 3, then start address 0 and count 10 as big-endian words, then the
            // two CRC bytes that the RTU wrapper appends.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, frame);

            var protocol = new ModbusTCPProtocol();
            protocol.Wrap(new ModbusReadCoils(1, 0, 1));
            var tcp = protocol.Wrap(new ModbusReadInputs(254, 0x0102, 8));
            // The MBAP header is transaction id, protocol id 0 and length 6, which counts unit id
            // 254 plus the five-byte PDU: function 2, address 0x0102 and count 8.
            frame = new byte[tcp.RequestLength];
            tcp.FillRequest(frame, 0);
            // The second request of a protocol carries transaction id 1.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 254, 2, 0x01, 0x02, 0, 8 }, frame);
        }

        [Fact]
        public void MasterReadsASlaveModelOverTcp()
        {
            var model = new ModbusModel();
            // Inputs 0, 2 and 9 of slave 254 are set, so reading ten inputs from 0 gives true at
            // those three positions. Coil 117 of slave 0 makes a two-coil read from 116 return
            // false, true. Register 701 of slave 1 is never set and reads back as 0.
            model.SetDI(254, 0, true);
            model.SetDI(254, 2, true);
            model.SetDI(254, 9, true);
            model.SetDO(0, 117, true);
            model.SetWO(1, 700, 0xBEEF);

            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var slave = new Thread(() =>
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    var scanner = new ModbusTCPScanner();
                    var buffer = new byte[64];
                    int count;
                    // The loop ends when the master's Dispose closes its socket and Read returns
                    // 0, which lets the thread finish so the Join in finally can succeed.
                    while ((count = peer.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Fed one byte at a time, the scanner yields a command only when whole.
                        for (int i = 0; i < count; i++)
                        {
                            scanner.Append(buffer, i, 1);
                            IModbusWrapper request = scanner.Scan();
                            if (null == request) continue;
                            var response = new byte[request.ResponseLength];
                            request.FillResponse(response, 0, request.ApplyTo(model));
                            peer.GetStream().Write(response, 0, response.Length);
                        }
                    }
                }
            });
            slave.Start();
            try
            {
                using (var master = new ModbusMaster(new ModbusSocketStream(new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port), 2000), new ModbusTCPProtocol()))
                {
                    Assert.Equal(new[] { true, false, true, false, false, false, false, false, false, true }, master.ReadInputs(254, 0, 10));
                    Assert.Equal(new[] { false, true }, master.ReadCoils(0, 116, 2));
                    Assert.Equal(new ushort[] { 0xBEEF, 0 }, master.ReadHoldingRegisters(1, 700, 2));
                }
            }
            finally
            {
                // Joining before the listener stops makes sure the slave thread has ended; a hung
                // slave fails the test after five seconds instead of blocking it.
                Assert.True(slave.Join(5000));
                listener.Stop();
            }
        }

        [Fact]
        public void MasterReadsFloatsOverRtu()
        {
            var model = new ModbusModel();
            // 1.5f is 0x3FC00000: the high word comes first.
            model.SetWO(1, 700, 0x3FC0);
            model.SetWO(1, 701, 0x0000);
            // Register 703 stays 0, so the second float is 0xC1200000, which is -10f.
            model.SetWO(1, 702, 0xC120);
            using (var master = new ModbusMaster(new RtuSlaveStream(model), new ModbusRTUProtocol()))
            {
                Assert.Equal(new[] { 1.5f, -10f }, ModbusHelper.UshortToFloats(master.ReadHoldingRegisters(1, 700, 4)));
            }
        }

        [Fact]
        public void BadFramesThrow()
        {
            var request = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD };
            // Flipping the last CRC byte makes the frame fail its check.
            request[7] ^= 0xFF;
            // Assert.Throws matches the exact type, so each of these calls must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<Exception>(() => new ModbusRTUProtocol().Parse(request, 0));

            // Function code 5 is not served.
            Assert.Throws<Exception>(() => ModbusParser.Parse(new byte[] { 1, 5, 0, 0, 0xFF, 0 }, 0));

            var read = new ModbusTCPWrapper(new ModbusReadCoils(1, 0, 8), 7);
            // An exception reply: 0x81 is the read-coils function with its high bit set, and 2 is
            // the exception code the message must contain. Length 4 covers the unit id, function,
            // code and one trailing byte.
            var exception = new byte[] { 0, 7, 0, 0, 0, 4, 1, 0x81, 0x02, 0 };
            Assert.Contains("exception 2", Assert.Throws<Exception>(() => read.ParseResponse(exception, 0)).Message);
            // This is the same as a good reply except for transaction id 8, which does not match
            // the wrapper's 7; the next frame differs only in unit id 2.
            var otherTransaction = new byte[] { 0, 8, 0, 0, 0, 4, 1, 1, 1, 0xFF };
            Assert.Throws<Exception>(() => read.ParseResponse(otherTransaction, 0));
            var otherSlave = new byte[] { 0, 7, 0, 0, 0, 4, 2, 1, 1, 0xFF };
            Assert.Throws<Exception>(() => read.ParseResponse(otherSlave, 0));

            // A response built by the wrapper itself parses back to eight false inputs. Byte 3 is
            // its data byte, after slave, function and byte count, so flipping a bit there breaks
            // the CRC.
            var rtu = new ModbusRTUWrapper(new ModbusReadInputs(1, 0, 8));
            var response = new byte[rtu.ResponseLength];
            rtu.FillResponse(response, 0, new bool[8]);
            Assert.Equal(new bool[8], rtu.ParseResponse(response, 0));
            response[3] ^= 1;
            Assert.Throws<Exception>(() => rtu.ParseResponse(response, 0));
        }
    }
}
