/*
 * Exercises DataExchangeService, a static registry of device groups and models, in two transport
 * modes: a TCP server that terminals connect to, and, with ConfigManager.PiPadSDKVersionFlag set
 * to 1, outgoing SDK connections to each panel. Devices are found both by IP and by group and
 * name. Every test removes the groups it adds and restores static settings in finally, because all
 * tests share this one static state; xUnit runs tests of one class one after another. Device
 * messages reach the tests through each model's Event_ReceiveData, and text for devices comes from
 * static formatting helpers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BIMS_HardwareDevice.TerminalDevice;
using BIMS_HardwareDevice.TerminalDevice.DeviceSockets;
using BIMS_RuntimeObject;
using Xunit;

namespace BIMS_HardwareDevice.Tests
{
    public class TerminalDeviceTests
    {
        /// <summary>
        /// CardText is what parsing CardFrame yields, as MessageHelpersFormatAndParse checks.
        /// </summary>
        const string CardFrame = "Msg:Card:ACFB000112345678901234567890ABCD;Serial:OK";
        const string CardText = "CardID=12345678901234567890;Serial=OK";

        /// <summary>
        /// The same frame as a panel sends it on the SDK path: prefixed by the device it came from
        /// and ended by a semicolon.
        /// </summary>
        static readonly byte[] PadCardFrame = Encoding.UTF8.GetBytes("Device:CardReader;" + CardFrame + ";");

        /// <summary>
        /// Registers a PiPad at 127.0.0.1 and the panel's port in group "pads", collects its
        /// messages, and logs it in through the SDK.
        /// </summary>
        static DSModel ConnectPad(TcpListener panel, BlockingCollection<string> received)
        {
            Assert.True(DataExchangeService.AddDSGroup("pads"));
            Assert.True(DataExchangeService.AddDSModel("pads", "PiPad", "127.0.0.1", ((IPEndPoint)panel.LocalEndpoint).Port, 1));
            DSModel pad = DataExchangeService.GetDSModel("127.0.0.1");
            pad.Event_ReceiveData += (group, name, ip, message) => received.Add(message);
            // This is called before the test accepts on the panel listener. The connect attempt
            // waits in the listener's backlog, so the later Accept on this single thread does not
            // block forever.
            DataExchangeService.connectOneDevice(pad);
            // A positive iDevicesID marks a logged-in pad; logout resets it to -1, as the later
            // tests check.
            Assert.True(pad.iDevicesID > 0);
            return pad;
        }

        static string ReadText(TcpClient client, int size)
        {
            var buffer = new byte[size];
            // A single Read returns whatever has arrived, up to size bytes, and the tests compare
            // that against one whole message.
            int count = client.GetStream().Read(buffer, 0, size);
            return Encoding.UTF8.GetString(buffer, 0, count);
        }

        [Fact]
        public void RegistryKeepsGroupsAndDevices()
        {
            // Group names are unique, so the second add of "gate" fails.
            Assert.True(DataExchangeService.AddDSGroup("gate"));
            Assert.False(DataExchangeService.AddDSGroup("gate"));
            Assert.True(DataExchangeService.AddDSGroup("yard"));
            // AddDSModel rejects an IP already in use, a name already taken in the group, and a
            // group that does not exist. The type of the returned model follows the device name.
            Assert.True(DataExchangeService.AddDSModel("gate", "InsideScreen", "127.0.0.11", 40010));
            Assert.True(DataExchangeService.AddDSModel("gate", "PiPad2", "127.0.0.12", 40011, 1));
            Assert.False(DataExchangeService.AddDSModel("gate", "CardReader", "127.0.0.11", 40010));
            Assert.False(DataExchangeService.AddDSModel("gate", "InsideScreen", "127.0.0.15", 40010));
            Assert.False(DataExchangeService.AddDSModel("none", "CardReader", "127.0.0.13", 40010));
            Assert.IsType<DS_InsideScreen>(DataExchangeService.GetDSModel("127.0.0.11"));
            Assert.IsType<DS_PiPad>(DataExchangeService.GetDSModel("gate", "PiPad2"));

            // Changing the endpoint re-keys the model under its new IP, so the old IP no longer
            // finds it.
            Assert.True(DataExchangeService.ModifyDSModel_Endpoint("127.0.0.11", "127.0.0.14", 40014));
            Assert.Null(DataExchangeService.GetDSModel("127.0.0.11"));
            Assert.Equal(40014, DataExchangeService.GetDSModel("127.0.0.14").iPort);

            // Renaming fails for an unknown group and for a target name that already exists. A
            // successful rename moves the same model object to the new group and updates its
            // strGroupName.
            Assert.False(DataExchangeService.RenameDSGroup("none", "door"));
            Assert.False(DataExchangeService.RenameDSGroup("gate", "yard"));
            Assert.True(DataExchangeService.RenameDSGroup("gate", "door"));
            Assert.Null(DataExchangeService.GetDSModel("gate", "InsideScreen"));
            Assert.Same(DataExchangeService.GetDSModel("127.0.0.14"), DataExchangeService.GetDSModel("door", "InsideScreen"));
            Assert.Equal("door", DataExchangeService.GetDSModel("127.0.0.14").strGroupName);

            // Removing by IP works once, and the model then also disappears from its group.
            Assert.True(DataExchangeService.RemoveDSModel("127.0.0.12"));
            Assert.False(DataExchangeService.RemoveDSModel("127.0.0.12"));
            Assert.Null(DataExchangeService.GetDSModel("door", "PiPad2"));

            // Removing a group also removes its devices. Dic_DSModelInfo ends empty because "yard"
            // holds none, which holds only if no earlier test left devices behind.
            Assert.True(DataExchangeService.RemoveDSGroup("door"));
            Assert.False(DataExchangeService.RemoveDSGroup("door"));
            Assert.Null(DataExchangeService.GetDSModel("127.0.0.14"));
            Assert.Empty(DataExchangeService.Dic_DSModelInfo);
            Assert.True(DataExchangeService.RemoveDSGroup("yard"));
        }

        [Fact]
        public void SocketServiceReceivesACardReaderSwipe()
        {
            // The server binds to these static settings, so they are set before CreateTcpServer,
            // which this test expects to return 0.
            ConfigManager.IP_TerminalService = "127.0.0.1";
            ConfigManager.Port_TerminalService = TestSupport.FreePort();
            Assert.Equal(0, DataExchangeService.CreateTcpServer());
            var received = new BlockingCollection<string>();
            try
            {
                Assert.True(DataExchangeService.AddDSGroup("gate"));
                Assert.True(DataExchangeService.AddDSModel("gate", "CardReader", "127.0.0.1", 40010));
                DSModel reader = DataExchangeService.GetDSModel("127.0.0.1");
                reader.Event_ReceiveData += (group, name, ip, message) => received.Add(group + "/" + name + " " + ip + " " + message);

                using (var client = new TcpClient("127.0.0.1", ConfigManager.Port_TerminalService))
                {
                    client.ReceiveTimeout = 5000;
                    // On connect, the service first sends the card reader's 32-byte getCmd
                    // message, before any frame comes from the client.
                    Assert.Equal("CardReader/getCmd:ACFCF0020000F2", ReadText(client, 32));
                    // CardFrame is ASCII, so its character count equals its UTF-8 byte count.
                    client.GetStream().Write(Encoding.UTF8.GetBytes(CardFrame), 0, CardFrame.Length);
                    string message;
                    Assert.True(received.TryTake(out message, 5000));
                    Assert.Equal("gate/CardReader 127.0.0.1 " + CardText, message);
                    Assert.Equal(1, reader.iState);

                    // Removing the device stops its receive thread and closes its socket.
                    Assert.True(DataExchangeService.RemoveDSGroup("gate"));
                    var rest = new byte[64];
                    int count;
                    // Any bytes still in flight are drained. The loop ends only when the service
                    // closes the socket and Read returns 0; if the socket stays open, the
                    // five-second ReceiveTimeout makes Read throw and the test fails.
                    while ((count = client.GetStream().Read(rest, 0, rest.Length)) > 0) { }
                    Assert.Equal(0, count);
                }
            }
            finally
            {
                // Shuts the server down even when an assertion failed.
                DataExchangeService.Close();
            }
        }

        [Fact]
        public void SdkPathSendsScreenCallsAndReceivesCards()
        {
            // With flag 1 the service connects out to each pad's endpoint and sends SDK calls as
            // text lines. The flag is static, so it is reset in finally.
            ConfigManager.PiPadSDKVersionFlag = 1;
            // This listener plays the panel that the service logs in to.
            var panel = new TcpListener(IPAddress.Loopback, 0);
            panel.Start();
            var received = new BlockingCollection<string>();
            var states = new BlockingCollection<int>();
            DataExchangeService.Proc_DSConnectStateChange onState = (group, name, ip, state) => states.Add(state);
            try
            {
                DSModel pad = ConnectPad(panel, received);
                using (TcpClient device = panel.AcceptTcpClient())
                using (var lines = new StreamReader(device.GetStream()))
                {
                    device.ReceiveTimeout = 5000;
                    // A notify message for the inside screen becomes a NetCtr_ScreenPrint line
                    // carrying its text and its three numbers in the same order.
                    pad.SendData(DS_InsideScreen.strFormatNotifyText("open at 10:30", 0, 0, 5));
                    Assert.Equal("NetCtr_ScreenPrint open at 10:30 0 0 5", lines.ReadLine());
                    // A card reader setting makes no SDK call.
                    pad.SendData(DS_CardReader.strFormatCardReaderSetWorkIDAutoReSendCmd("X"));
                    // Reading this line next shows that the card reader setting wrote nothing to
                    // the panel.
                    DataExchangeService.setPipadOutSideScreenStaticText("ad", "13800000000");
                    Assert.Equal("NetCtr_ScreenTextAndTel 0 13800000000 ad 100", lines.ReadLine());

                    // The panel's card frame reaches the pad's Event_ReceiveData as CardText, and
                    // the service answers it with a NetCtr_ScreenFeadBack line.
                    device.GetStream().Write(PadCardFrame, 0, PadCardFrame.Length);
                    string message;
                    Assert.True(received.TryTake(out message, 5000));
                    Assert.Equal(CardText, message);
                    Assert.Equal("NetCtr_ScreenFeadBack 0 10", lines.ReadLine());

                    // Both handlers of the connect state hear of the logout.
                    DataExchangeService.Event_DSConnectStateChange += onState;
                    // Adding the same handler twice subscribes it twice, so one state change adds
                    // two entries to states.
                    DataExchangeService.Event_DSConnectStateChange += onState;
                    // Logout resets iDevicesID to -1 and closes the connection, so ReadLine
                    // returns null at the end of the stream.
                    DataExchangeService.disConnectOneDevice(pad);
                    Assert.Equal(-1, pad.iDevicesID);
                    Assert.Null(lines.ReadLine());
                    int state;
                    Assert.True(states.TryTake(out state, 5000) && states.TryTake(out state, 5000));
                    // The second value taken is 0, the state reported for the logout.
                    Assert.Equal(0, state);
                }
            }
            finally
            {
                // Removing twice undoes both subscriptions, so state changes in later tests do not
                // reach this collection.
                DataExchangeService.Event_DSConnectStateChange -= onState;
                DataExchangeService.Event_DSConnectStateChange -= onState;
                // ConnectPad adds "pads", so the group is removed even on failure; a leftover
                // group would make the next AddDSGroup("pads") fail.
                DataExchangeService.RemoveDSGroup("pads");
                panel.Stop();
                ConfigManager.PiPadSDKVersionFlag = 0;
            }
        }

        [Fact]
        public void SdkPathLogsOutAMovedOrRemovedPanel()
        {
            ConfigManager.PiPadSDKVersionFlag = 1;
            var oldPanel = new TcpListener(IPAddress.Loopback, 0);
            var newPanel = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            oldPanel.Start();
            newPanel.Start();
            var received = new BlockingCollection<string>();
            try
            {
                DSModel pad = ConnectPad(oldPanel, received);
                using (TcpClient device = oldPanel.AcceptTcpClient())
                {
                    device.ReceiveTimeout = 5000;
                    // Moving a logged-in pad logs it out: iDevicesID becomes -1 and the old
                    // panel's socket reads end of stream.
                    Assert.True(DataExchangeService.ModifyDSModel_Endpoint("127.0.0.1", "127.0.0.2", ((IPEndPoint)newPanel.LocalEndpoint).Port));
                    Assert.Equal(-1, pad.iDevicesID);
                    Assert.Equal(0, device.GetStream().Read(new byte[8], 0, 8));
                }

                // Reconnecting uses the new endpoint, so the connection arrives at newPanel.
                DataExchangeService.connectOneDevice(pad);
                Assert.True(pad.iDevicesID > 0);
                using (TcpClient device = newPanel.AcceptTcpClient())
                {
                    // Once the model is removed, a card frame from its panel raises no event; the
                    // test waits one second to see that none comes.
                    Assert.True(DataExchangeService.RemoveDSModel("127.0.0.2"));
                    device.GetStream().Write(PadCardFrame, 0, PadCardFrame.Length);
                    string message;
                    Assert.False(received.TryTake(out message, 1000));
                }
            }
            finally
            {
                DataExchangeService.RemoveDSGroup("pads");
                oldPanel.Stop();
                newPanel.Stop();
                ConfigManager.PiPadSDKVersionFlag = 0;
            }
        }

        [Fact]
        public void MessageHelpersFormatAndParse()
        {
            // Each helper builds a message as device/verb:arguments; notify joins its three
            // numbers with dashes.
            Assert.Equal("InsideScreen/notify:hi,1-2-3", DS_InsideScreen.strFormatNotifyText("hi", 1, 2, 3));
            Assert.Equal("InsideScreen/assess:80,90", DS_InsideScreen.strFormatAssessText(80, 90));
            Assert.Equal("InsideScreen/beginWork:Li,2026-12-14", DS_InsideScreen.strFormatBeginWorkText("Li", "2026-12-14"));
            Assert.Equal("CardReader/setCmd:X", DS_CardReader.strFormatCardReaderSetWorkIDAutoReSendCmd("X"));
            Assert.Equal("Main/cmd:Reboot", DS_PiPad.strFormatRebootCmd());

            string parsed;
            // The second frame, with a shorter card field and Serial:NG, yields EmptyCardID.
            // Parsing fails when the Serial part is missing or when the device name is not
            // CardReader.
            Assert.True(DS_CardReader.ParseReceiveMsgText("CardReader", CardFrame, out parsed));
            Assert.Equal(CardText, parsed);
            Assert.True(DS_CardReader.ParseReceiveMsgText("CardReader", "Msg:Card:ACFB00010001;Serial:NG", out parsed));
            Assert.Equal("CardID=EmptyCardID;Serial=NG", parsed);
            Assert.False(DS_CardReader.ParseReceiveMsgText("CardReader", "Msg:Card:ACFB00010001", out parsed));
            Assert.False(DS_CardReader.ParseReceiveMsgText("InsideScreen", CardFrame, out parsed));
        }
    }
}
