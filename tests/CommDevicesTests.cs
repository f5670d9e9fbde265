/*
 * xUnit tests of the comm device layer, run against a config file and the static tables of
 * COMDeviceManager, which the constructor resets before each test. The serial protocols are driven
 * without hardware through small subclasses that expose their protected frame building and
 * parsing, with reply bytes fed straight in. The KGW-CS board (VerID 5) is played by the test
 * itself through a loopback TCP listener on port 6000. Other tests cover config persistence,
 * import by protocol version, device lookup and removal, the bit and IP helpers, the park counter
 * and the board presets.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BIMS_HardwareDevice.CommDevices;
using BIMS_HardwareDevice.CommDevices.modules;
using BIMS_RuntimeObject;
using Xunit;

namespace BIMS_HardwareDevice.Tests
{
    public class CommDevicesTests
    {
        /// <summary>
        /// Reaches the protected frame building and parsing of the serial protocols.
        /// </summary>
        class Ver0Frames : UpperCommVer0
        {
            public Ver0Frames(strUpperConfig config) : base(config) { }
            /// <summary>
            /// The Ver0 query is 8 bytes: 0x55, the board, 0x10, four zeros and a sum byte, as
            /// Ver0PollsAndParsesInputs checks.
            /// </summary>
            public byte[] Query(int addr_board) { var frame = new byte[8]; set_command_query(frame, addr_board, 0); return frame; }
            public void Receive(byte[] frame) { parse_data_receive(frame, frame.Length); }
        }

        class Ver1Frames : UpperCommVer1
        {
            public Ver1Frames(strUpperConfig config) : base(config) { }
            /// <summary>
            /// Ver1 frames are shorter: a 6-byte query and a 7-byte control frame, both ending in
            /// CR LF.
            /// </summary>
            public byte[] Query(int addr_board, byte index) { var frame = new byte[6]; set_command_query(frame, addr_board, index); return frame; }
            public byte[] Control(int addr_board, byte index, byte status) { var frame = new byte[7]; set_command_control(frame, addr_board, index, status); return frame; }
            public void Receive(byte[] frame) { parse_data_receive(frame, frame.Length); }
        }

        static strUpperConfig Serial(int id, int port, int version)
        {
            // A serial device on the given port, polled every 100 in mode h-dx, with default
            // module parameters; version picks the protocol class.
            return new strUpperConfig(id, port, (int)DeviceType.USBSerial, version, 100, "h-dx", false, new IOModuleParam());
        }

        /// <summary>
        /// A Ver0 frame from board addr_board with the input bits; byte 7 is the sum of bytes 0-6.
        /// </summary>
        static byte[] Ver0Reply(int addr_board, byte inputs)
        {
            var frame = new byte[] { 0x22, (byte)addr_board, 0, 0, inputs, 0, 0, 0 };
            // For example, board 3 with inputs 0x05 gives 0x22 + 3 + 5 = 0x2A, these being the
            // only nonzero bytes.
            frame[7] = (byte)(0x22 + addr_board + inputs);
            return frame;
        }

        /// <summary>
        /// Plays a KGW-CS board: answers up to count queries with inputs 0 and 2 on, and returns
        /// how many it answered before the connection closed or went quiet.
        /// </summary>
        static int AnswerQueries(TcpClient board, int count)
        {
            var query = new byte[8];
            int answered = 0;
            try
            {
                // Stops after count replies, on a short read such as 0 when the host closes, or on
                // the IOException that ReceiveTimeout raises when the host goes quiet.
                while (answered < count && 8 == board.GetStream().Read(query, 0, 8))
                {
                    // A fixed reply: 0x22, board 1, 0x10, inputs 0x0005 (inputs 0 and 2), outputs
                    // 0x0000, and the sum 0x22 + 1 + 0x10 + 5 = 0x38.
                    board.GetStream().Write(new byte[] { 0x22, 0x01, 0x10, 0x00, 0x05, 0x00, 0x00, 0x38 }, 0, 8);
                    answered++;
                }
            }
            catch (IOException) { }
            return answered;
        }

        public CommDevicesTests()
        {
            // xUnit builds a new instance for each test, so every test runs after ResetCommConfig.
            TestSupport.ResetCommConfig();
        }

        [Fact]
        public void ConfigKeepsDevicesBoardsAndRelays()
        {
            IOModuleParam param = ConfigBaseData.GetIOModlueParam("KGW-CS I4O4");
            param.device_IP = "127.0.0.2";
            int port = (int)UpperCommModel.IP_to_Int32("127.0.0.2");
            Assert.Equal(0, CommConfig.SaveUpperConfig(new strUpperConfig(3, port, (int)DeviceType.NetSerial, 5, 100, "tcp", false, param)));
            var board = new BoardModel(port, 0, 2, 1, 5);
            // Setting these fields is enough to store them: the relay built again below reads them
            // back.
            board._RelayArrayInput[1]._strDescribe = "gate";
            board._RelayArrayInput[1]._bStatusReverse = true;

            var upper = new strUpperConfig();
            Assert.Equal(0, CommConfig.ReadUpperConfigByID(3, ref upper));
            Assert.Equal(port, upper._iCommPort);
            Assert.Equal("tcp", upper._TransMode);
            Assert.Equal("127.0.0.2", upper.tcpModelParam.device_IP);
            Assert.Equal(4, upper.tcpModelParam.DI_count);
            var boardConfig = new strBoardConfig();
            Assert.Equal(0, CommConfig.ReadBoardConfigByUpperPort(port, 0, ref boardConfig));
            Assert.Equal(2, boardConfig._iDevNumIn);
            Assert.Equal(1, boardConfig._iDevNumOut);
            // A relay built again takes its stored description and reverse flag.
            var relay = new RelayModel(port, 0, 1, 0);
            Assert.Equal("gate", relay._strDescribe);
            Assert.True(relay._bStatusReverse);
            Assert.Equal("断开", new RelayModel(port, 0, 1, 0) { _btStatus = 1 }.GetStatusDescribe());

            // SeekUpperByPort gives 1 while the device is stored and 0 after its removal, and
            // reading the removed ID then returns CParamNotFound (-22).
            Assert.Equal(1, CommConfig.SeekUpperByPort(port));
            Assert.Equal(0, CommConfig.RemoveUpperConfigByID(3));
            Assert.Equal(0, CommConfig.SeekUpperByPort(port));
            Assert.Equal((int)GErrorCodes.CParamNotFound, CommConfig.ReadUpperConfigByID(3, ref upper));
        }

        [Fact]
        public void ImportBuildsTheProtocolOfEachVersion()
        {
            File.WriteAllText(TestSupport.ConfigFile,
                "<COMS>" +
                "<COM ID=\"0\" Type=\"0\" Port=\"7\" PollingInterval=\"100\" IsAutoOpen=\"False\" TransMode=\"f-dx\" VerID=\"1\"><Boards/></COM>" +
                "<COM ID=\"1\" Type=\"1\" Port=\"2130706433\" PollingInterval=\"100\" IsAutoOpen=\"False\" TransMode=\"tcp\" VerID=\"5\" Slave=\"1\" IP=\"127.0.0.1\" DI_Start_Address=\"0\" DI_Count=\"4\" DO_Start_Address=\"0\" DO_Count=\"4\">" +
                "<Boards><Board Addr=\"0\" VerID=\"5\"><Inputs><Relay Index=\"0\" Describe=\"in\" IsStatusReverse=\"False\" /></Inputs><Outputs/></Board></Boards></COM>" +
                "<COM ID=\"2\" Type=\"1\" Port=\"2130706434\" PollingInterval=\"100\" IsAutoOpen=\"False\" TransMode=\"tcp\" VerID=\"2\" Slave=\"1\" IP=\"127.0.0.2\" DI_Start_Address=\"100\" DI_Count=\"8\" DO_Start_Address=\"116\" DO_Count=\"2\"><Boards/></COM>" +
                // An older entry without Type is a serial device, whatever the entry before it was.
                "<COM ID=\"3\" Port=\"9\" PollingInterval=\"100\" IsAutoOpen=\"False\" TransMode=\"h-dx\" VerID=\"0\"><Boards/></COM>" +
                "</COMS>");

            Assert.Equal(4, COMDeviceManager.ImportFromDefaultConfigFile());
            Assert.IsType<UpperCommVer1>(COMDeviceManager.GetCOMDeviceByID(0));
            Assert.IsType<UpperCommVer3>(COMDeviceManager.GetCOMDeviceByPort(2130706433));
            Assert.IsType<UpperCommVer2>(COMDeviceManager.GetCOMDeviceByID(2));
            Assert.Equal((int)DeviceType.USBSerial, COMDeviceManager.GetCOMDeviceByID(3).CommType);
            // Only the two network devices add an IP, in entry order, and a network device prints
            // as COM- followed by its IP.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, COMDeviceManager.HasUsedIPList);
            Assert.Equal("COM-127.0.0.1", COMDeviceManager.GetCOMDevice(2130706433).ToString());
            // GetRelay takes the port, the board address, 0 for inputs (1 for outputs, as the next
            // test shows) and the relay index.
            Assert.Equal("in", COMDeviceManager.GetRelay(2130706433, 0, 0, 0)._strDescribe);
        }

        [Fact]
        public void DevicesAreAddedFoundAndRemoved()
        {
            var device = new Ver0Frames(Serial(0, 3, 0));
            // AddBoards takes a count, the first address and the input and output counts per
            // board, and returns how many boards it added: 14 and 15 here.
            Assert.Equal(2, device.AddBoards(2, 14, 8, 0));
            // Only addresses up to 15 exist.
            Assert.Equal(0, device.AddBoards(1, 16, 8, 0));
            COMDeviceManager.AddCOMDevice(device);
            COMDeviceManager.AddCOMDevice(new Ver0Frames(Serial(1, 4, 0)));

            // GetFreeID gives 2 while IDs 0 and 1 are taken, and 0 once both are removed.
            Assert.Equal(2, COMDeviceManager.GetFreeID());
            Assert.False(COMDeviceManager.IsPortFree(3));
            Assert.Same(device, COMDeviceManager.GetCOMDeviceByPort(3));
            // The device indexer takes a board address; address 0 was never added, so GetBoard
            // gives null.
            Assert.Same(device[15], COMDeviceManager.GetBoard(3, 15));
            Assert.Null(COMDeviceManager.GetBoard(3, 0));
            Assert.Same(device[14]._RelayArrayInput[7], COMDeviceManager.GetRelay(3, 14, 0, 7));
            // Boards 14 and 15 have no outputs, so flag 1 finds nothing.
            Assert.Null(COMDeviceManager.GetRelay(3, 14, 1, 0));

            // Removing an unknown ID leaves both devices in place.
            COMDeviceManager.RemoveCOMDeviceByID(9);
            Assert.Equal(2, COMDeviceManager.COMDeviceDic.Count);
            // Removal by ID or by port clears the device and port dictionaries and the IP list
            // alike.
            COMDeviceManager.RemoveCOMDeviceByID(0);
            COMDeviceManager.RemoveCOMDeviceByPort(4);
            Assert.Empty(COMDeviceManager.COMDeviceDic);
            Assert.Empty(COMDeviceManager.COMPortDic);
            Assert.Empty(COMDeviceManager.HasUsedIPList);
            Assert.True(COMDeviceManager.IsPortFree(3));
            Assert.Equal(0, COMDeviceManager.GetFreeID());
        }

        [Fact]
        public void NetworkSettingsSurviveARestart()
        {
            var param = new IOModuleParam { device_IP = "127.0.0.1", slave = 1, DI_start_address = 100, DI_count = 2, DO_start_address = 116, DO_count = 2 };
            int port = (int)UpperCommModel.IP_to_Int32("127.0.0.1");
            // Creating the device is enough to store its settings: after Dispose, importing the
            // file finds it with the polling interval and module values given.
            UpperCommModel.CreateUpperComm(new strUpperConfig(0, port, (int)DeviceType.NetSerial, 2, 200, "tcp", false, param)).Dispose();
            Assert.Equal(1, COMDeviceManager.ImportFromDefaultConfigFile());

            var upper = new strUpperConfig();
            Assert.Equal(0, CommConfig.ReadUpperConfigByID(0, ref upper));
            Assert.Equal(200, upper._PollingInterval);
            Assert.Equal(1, upper.tcpModelParam.slave);
            Assert.Equal(2, upper.tcpModelParam.DI_count);
        }

        [Fact]
        public void RelayFrameReachesAKgwBoard()
        {
            // UpperCommVer3 always dials port 6000, so the board listens on an address of its own;
            // in "f-dx" mode it is not polled, so the control frame is all that is sent.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.77"), 6000);
            listener.Start();
            int port = (int)UpperCommModel.IP_to_Int32("127.0.0.77");
            UpperCommModel device = UpperCommModel.CreateUpperComm(new strUpperConfig(0, port, (int)DeviceType.NetSerial, 5, 100, "f-dx", false, ConfigBaseData.GetIOModlueParam("KGW-CS I4O4")));
            try
            {
                device.AddBoards(1, 0, 4, 4);
                // SetRelayStatus reports false before OpenCOM, and later for board 3, which was
                // never added.
                Assert.False(device.SetRelayStatus(0, 1, 2, 1));
                Assert.True(device.OpenCOM());
                using (TcpClient board = listener.AcceptTcpClient())
                {
                    board.ReceiveTimeout = 5000;
                    Assert.True(device.SetRelayStatus(0, 1, 2, 1));
                    // The control frame is 0x55, 0x01, 0x12, then 0x0002 in bytes 5-6, and the sum
                    // 0x55 + 1 + 0x12 + 2 = 0x6A.
                    Assert.Equal(new byte[] { 0x55, 0x01, 0x12, 0, 0, 0, 2, 0x6A }, new BinaryReader(board.GetStream()).ReadBytes(8));
                    Assert.False(device.SetRelayStatus(3, 1, 2, 1));
                }
            }
            finally
            {
                device.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void KgwBoardPollingFollowsCloseAndOpen()
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.78"), 6000);
            listener.Start();
            int port = (int)UpperCommModel.IP_to_Int32("127.0.0.78");
            UpperCommModel device = UpperCommModel.CreateUpperComm(new strUpperConfig(0, port, (int)DeviceType.NetSerial, 5, 100, "tcp", false, ConfigBaseData.GetIOModlueParam("KGW-CS I4O4")));
            try
            {
                // Eight boards, so a close lands in the middle of a polling pass.
                device.AddBoards(8, 0, 4, 4);
                Assert.True(device.OpenCOM());
                using (TcpClient first = listener.AcceptTcpClient())
                {
                    first.ReceiveTimeout = 5000;
                    // The first four queries of the pass are answered on the first connection.
                    Assert.Equal(4, AnswerQueries(first, 4));
                    // Closed and opened again at once, the boards are polled on the new connection.
                    Task rest = Task.Run(() => AnswerQueries(first, int.MaxValue));
                    // The task keeps answering until CloseCOM ends this connection; OpenCOM then
                    // dials again.
                    device.CloseCOM();
                    Assert.True(device.OpenCOM());
                    rest.Wait();
                }
                using (TcpClient second = listener.AcceptTcpClient())
                {
                    second.ReceiveTimeout = 5000;
                    // Ten replies arrive on the new connection, more than one pass over eight
                    // boards.
                    Assert.Equal(10, AnswerQueries(second, 10));
                    // Board 0 took the reply's inputs 0x0005, so inputs 0 and 2 are on.
                    Assert.Equal(new byte[] { 1, 0, 1, 0 }, System.Array.ConvertAll(device[0]._RelayArrayInput, r => r._btStatus));
                    // Closed while its boards are polled, it stays closed: nothing dials the board again.
                    Task rest = Task.Run(() => AnswerQueries(second, int.MaxValue));
                    device.CloseCOM();
                    rest.Wait();
                    // Waits half a second for any redial to arrive; Pending stays false only if
                    // none was queued.
                    Thread.Sleep(500);
                    Assert.False(listener.Pending());
                }
            }
            finally
            {
                device.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void BitsAndPackedAddresses()
        {
            // Bit gives bit n of the value as 0 or 1: 0x05 has bit 0 set and bit 1 clear.
            Assert.Equal(1, UpperCommModel.Bit(0x05, 0));
            Assert.Equal(0, UpperCommModel.Bit(0x05, 1));
            Assert.Equal(1, UpperCommModel.Bit(0x80, 7));
            Assert.Equal(2130706433L, UpperCommModel.IP_to_Int32("127.0.0.1"));
            Assert.Equal("192.168.0.125", UpperCommModel.Int32_to_IP(UpperCommModel.IP_to_Int32("192.168.0.125")));
        }

        [Fact]
        public void Ver0PollsAndParsesInputs()
        {
            var device = new Ver0Frames(Serial(0, 6, 0));
            device.AddBoards(1, 3, 4, 0);
            // The query for board 3 ends in the sum 0x55 + 3 + 0x10 = 0x68.
            Assert.Equal(new byte[] { 0x55, 0x03, 0x10, 0, 0, 0, 0, 0x68 }, device.Query(3));

            int changes = 0;
            device[3]._RelayArrayInput[2].hEventStatusChange += (s, e) => changes++;
            device.Receive(Ver0Reply(3, 0x05));
            Assert.Equal(new byte[] { 1, 0, 1, 0 }, System.Array.ConvertAll(device[3]._RelayArrayInput, r => r._btStatus));
            // Inputs 0x05 set relays 0 and 2; relay 2 changed from 0 once, so its handler ran
            // once.
            Assert.Equal(1, changes);

            // A frame whose checksum is off changes nothing.
            byte[] bad = Ver0Reply(3, 0x00);
            bad[7]++;
            device.Receive(bad);
            Assert.Equal(1, device[3]._RelayArrayInput[0]._btStatus);
            device.Dispose();
        }

        [Fact]
        public void Ver1BuildsCommandsAndParsesReplies()
        {
            var device = new Ver1Frames(Serial(0, 7, 1));
            device.AddBoards(1, 0, 24, 8);
            // Query and control frames start with 0x3A and end with CR LF; the control frame
            // carries board 0, index 2 and status 0xFF.
            Assert.Equal(new byte[] { 0x3A, 0x99, 0x01, 0x05, 0x0D, 0x0A }, device.Query(17, 5));
            Assert.Equal(new byte[] { 0x3A, 0x88, 0x00, 0x02, 0xFF, 0x0D, 0x0A }, device.Control(0, 2, 0xFF));

            // Two 1-based input frames, and a trailing partial frame that is dropped.
            device.Receive(new byte[] { 0xA5, 0, 1, 0xFF, 0x0D, 0x0A, 0xA5, 0, 24, 0x00, 0x0D, 0x0A, 0xA5, 0 });
            // Input indexes in these frames start at 1: index 1 set input 0 from 0xFF, and index
            // 24 cleared input 23.
            Assert.Equal(1, device[0]._RelayArrayInput[0]._btStatus);
            Assert.Equal(0, device[0]._RelayArrayInput[23]._btStatus);
            device.Receive(new byte[] { 0xA3, 0, 2, 0x7F, 0x0D, 0x0A, 0, 0 });
            // An 0xA3 frame with index 2 leaves output 1 at 0xFF.
            Assert.Equal(0xFF, device[0]._RelayArrayOutput[1]._btStatus);
            // A control reply ends with CR LF at bytes 6-7: its four state bytes set outputs 0-3.
            device.Receive(new byte[] { 0xA3, 0, 0xFF, 0x00, 0xFF, 0x00, 0x0D, 0x0A });
            Assert.Equal(new byte[] { 1, 0, 1, 0, 0xFF, 0xFF, 0xFF, 0xFF }, System.Array.ConvertAll(device[0]._RelayArrayOutput, r => r._btStatus));
            device.Dispose();
        }

        [Fact]
        public void ParkCounterFollowsInputRelaysAndHand()
        {
            var device = new Ver0Frames(Serial(0, 8, 0));
            device.AddBoards(1, 0, 2, 0);
            COMDeviceManager.AddCOMDevice(device);
            var counter = new InOutControler();
            // Board 1 was never added, so binding fails; board 0 holds both relays.
            Assert.False(counter.SetInputRelay(8, 1, 0, 8, 0, 1));
            Assert.True(counter.SetInputRelay(8, 0, 0, 8, 0, 1));
            counter.MaxParkCapacity = 2;
            int ins = 0, outs = 0;
            counter.hEventIn += (s, e) => ins++;
            counter.hEventOut += (s, e) => outs++;

            // Bit 0 is the entry relay, counted when it falls to 0; bit 1 the exit, when it rises.
            foreach (byte inputs in new byte[] { 1, 0, 1, 0, 1, 0, 2 })
                device.Receive(Ver0Reply(0, inputs));
            // The third entry finds the park full.
            Assert.Equal(1, counter.RealParkCount);
            // Traced: bit 0 falls at the second, fourth and sixth frames, counting 1, then 2, then
            // nothing at capacity 2. The last frame, 2, raises bit 1 for one exit, leaving 1.
            Assert.Equal(2, ins);
            Assert.Equal(1, outs);

            // Starting from 1 with capacity 2, the first ManualSetIn counts and the second does
            // nothing, not even raising hEventIn.
            counter.ManualSetIn();
            counter.ManualSetIn();
            Assert.Equal(2, counter.RealParkCount);
            Assert.Equal(3, ins);
            counter.ManualSetOut();
            counter.ManualSetClear();
            Assert.Equal(0, counter.RealParkCount);
            // ManualSetOut at 0 leaves the count at 0 but still raises hEventOut, so outs reaches
            // 3.
            counter.ManualSetOut();
            Assert.Equal(3, outs);

            // A reversed entry relay counts when it rises.
            device[0]._RelayArrayInput[0]._bStatusReverse = true;
            // The last frame left bit 0 at 0, so this 1 is a rise.
            device.Receive(Ver0Reply(0, 1));
            Assert.Equal(1, counter.RealParkCount);
            counter.Dispose();
        }

        [Fact]
        public void BoardPresets()
        {
            // BoardVersions is indexed by the BoardVersion value to give a preset name.
            IOModuleParam n7282 = ConfigBaseData.GetIOModlueParam(ConfigBaseData.BoardVersions[(int)BoardVersion.LW_N7282]);
            Assert.Equal(new object[] { 502, (byte)1, (ushort)100, (ushort)8, (ushort)116, (ushort)2 },
                new object[] { n7282.device_port, n7282.slave, n7282.DI_start_address, n7282.DI_count, n7282.DO_start_address, n7282.DO_count });
            // An I8O0 preset has no outputs, and an unknown name gives a parameter set with no
            // inputs rather than throwing.
            Assert.Equal(0, ConfigBaseData.GetIOModlueParam("KGW-CS I8O0").DO_count);
            Assert.Equal(0, ConfigBaseData.GetIOModlueParam("unknown").DI_count);
        }
    }
}
