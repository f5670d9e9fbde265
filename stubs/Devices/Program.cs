// Stand-in for the IO devices this machine lacks: it plays, on loopback, a Modbus TCP device
// (listening, or dialing a server as an N7282 does) and a KGW-CS network board. A line typed on
// standard input replaces the device's state. Not part of the product.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BIMS_HardwareDevice.ModbusBase;

namespace Devices
{
    static class Program
    {
        static readonly ModbusModel model = new ModbusModel();
        static ushort inputsMask, outputsMask;

        static void Main(string[] args)
        {
            if ((args.Length >= 3 && args[0] == "modbus") || (args.Length >= 4 && args[0] == "modbus-dial"))
            {
                // modbus <port> <bits> [address] | modbus-dial <host> <port> <bits> [address]:
                // every slave id sees the bits from address on.
                bool dial = args[0] == "modbus-dial";
                int bitsAt = dial ? 3 : 2;
                ushort address = args.Length > bitsAt + 1 ? ushort.Parse(args[bitsAt + 1]) : (ushort)0;
                Seed(args[bitsAt], address);
                if (dial)
                {
                    var client = new TcpClient(args[1], int.Parse(args[2]));
                    Console.WriteLine("dialed {0}:{1}", args[1], args[2]);
                    Start(() => ServeModbus(client));
                }
                else
                {
                    Serve(int.Parse(args[1]), ServeModbus);
                }
                ReadLines(line => Seed(line, address));
            }
            else if (args.Length >= 4 && args[0] == "kgw")
            {
                // kgw <port> <inputs-mask> <outputs-mask>: masks in decimal or 0x hex.
                inputsMask = ParseMask(args[2]);
                outputsMask = ParseMask(args[3]);
                Serve(int.Parse(args[1]), ServeKgw);
                ReadLines(line =>
                {
                    string[] masks = line.Split(' ');
                    inputsMask = ParseMask(masks[0]);
                    outputsMask = ParseMask(masks[1]);
                });
            }
            else
            {
                Console.WriteLine("usage: Devices.exe modbus <port> <bits> [address] | modbus-dial <host> <port> <bits> [address] | kgw <port> <inputs-mask> <outputs-mask>");
            }
        }

        static void Seed(string bits, ushort address)
        {
            for (int slave = 0; slave < 256; slave++)
            {
                for (int i = 0; i < bits.Length; i++)
                {
                    model.SetDI((byte)slave, (ushort)(address + i), bits[i] == '1');
                    model.SetDO((byte)slave, (ushort)(address + i), bits[i] == '1');
                    model.SetWO((byte)slave, (ushort)(address + i), (ushort)(bits[i] == '1' ? 1 : 0));
                }
            }
            Console.WriteLine("state {0} from address {1}", bits, address);
        }

        static ushort ParseMask(string text)
        {
            return text.StartsWith("0x") ? Convert.ToUInt16(text.Substring(2), 16) : ushort.Parse(text);
        }

        static void Serve(int port, Action<TcpClient> handler)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:{0}", port);
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Console.WriteLine("accepted {0}", client.Client.RemoteEndPoint);
                    Start(() => handler(client));
                }
            });
        }

        static void Start(ThreadStart run)
        {
            new Thread(run) { IsBackground = true }.Start();
        }

        static void ReadLines(Action<string> onLine)
        {
            string line;
            while (null != (line = Console.ReadLine()))
            {
                try { onLine(line.Trim()); }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        // Answers each framed request from the model through the project's own slave side.
        static void ServeModbus(TcpClient client)
        {
            var scanner = new ModbusTCPScanner();
            var buffer = new byte[256];
            using (client)
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = Read(stream, buffer)) > 0)
                {
                    scanner.Append(buffer, 0, count);
                    IModbusWrapper request;
                    while (null != (request = Scan(scanner)))
                    {
                        var response = new byte[request.ResponseLength];
                        request.FillResponse(response, 0, request.ApplyTo(model));
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            Console.WriteLine("connection closed");
        }

        static IModbusWrapper Scan(ModbusTCPScanner scanner)
        {
            // A request that the scanner throws on is dropped here with no reply. A Modbus slave
            // instead answers an unsupported function code with an exception response: the
            // function code with bit 0x80 set, followed by an exception code.
            try { return scanner.Scan(); }
            catch (Exception ex) { Console.WriteLine("dropped frame: {0}", ex.Message); return null; }
        }

        static int Read(NetworkStream stream, byte[] buffer)
        {
            try { return stream.Read(buffer, 0, buffer.Length); }
            catch (System.IO.IOException) { return 0; }
        }

        // Answers the 8-byte 0x55 query with a 0x22 frame: inputs in bytes 3-4, outputs in 5-6,
        // byte 7 the low byte of the sum of bytes 0-6. A 0x12 control frame sets the outputs to
        // its bytes 5-6 and gets no reply.
        static void ServeKgw(TcpClient client)
        {
            var query = new byte[8];
            using (client)
            {
                NetworkStream stream = client.GetStream();
                while (Read(stream, query) == 8)
                {
                    if (query[0] != 0x55 || Sum(query) != query[7]) { continue; }
                    if (query[2] == 0x12) { outputsMask = (ushort)(query[5] << 8 | query[6]); Console.WriteLine("outputs {0:X4}", outputsMask); }
                    if (query[2] != 0x10) { continue; }
                    var reply = new byte[] { 0x22, query[1], 0x10, (byte)(inputsMask >> 8), (byte)inputsMask, (byte)(outputsMask >> 8), (byte)outputsMask, 0 };
                    reply[7] = Sum(reply);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            Console.WriteLine("connection closed");
        }

        static byte Sum(byte[] frame)
        {
            int sum = 0;
            for (int i = 0; i < 7; i++) sum += frame[i];
            return (byte)sum;
        }
    }
}
