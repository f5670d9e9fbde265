/*
 * Loads the configured IO devices, prints every relay status change and opens each device not
 * already open, then starts the terminal service in one of two modes and prints its events.
 * Console lines are then read until end of input or quit and handed to Run, which drives
 * terminals, outside-screen content, relays and the parking counter kept in park. At exit the
 * terminal service is closed before each non-null device is disposed.
 */
using System;
using System.Linq;
using BIMS_HardwareDevice.CommDevices;
using BIMS_HardwareDevice.CommDevices.modules;
using BIMS_HardwareDevice.TerminalDevice;

namespace BIMS_HardwareHost
{
    /// <summary>
    /// The site-management program's use of the hardware layer, in short: the configured IO
    /// devices, the terminal service, a parking counter, and a few typed commands.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The counter that in, out and clear act on: null until a park command succeeds, and each
        /// later success disposes the one it replaces.
        /// </summary>
        static InOutControler park = null;

        static void Main()
        {
            COMDeviceManager.ImportFromDefaultConfigFile();
            foreach (UpperCommModel device in COMDeviceManager.COMDeviceDic.Values.Where(d => null != d))
            {
                Console.WriteLine("device {0}: {1}, version {2}", device.ID, device, device.ID_VER);
                foreach (BoardModel board in device.BoardDic.Values)
                {
                    Console.WriteLine("  {0}: {1} inputs, {2} outputs", board, board._iRelayArrayNumInput, board._iRelayArrayNumOutput);
                    // A null relay array counts as empty; inputs are hooked before outputs.
                    foreach (RelayModel relay in (board._RelayArrayInput ?? new RelayModel[0]).Concat(board._RelayArrayOutput ?? new RelayModel[0]))
                    {
                        RelayModel r = relay;
                        // Flag, index and status are read when the event fires, not when the
                        // handler is hooked.
                        r.hEventStatusChange += (s, e) => Console.WriteLine("relay {0} {1} {2} {3}: {4}", device, board,
                            strRelayConfig.ConvertIOFlagToString(r._btIOFlag), r._btIndex, r.GetStatusDescribe());
                    }
                }
                // A device that fails to open is only reported; start-up goes on with the rest.
                if (!device.IsOpen && !device.OpenCOM())
                    Console.WriteLine("device {0} could not be opened", device.ID);
            }

            // Hooked before the service starts, so events raised while it starts are printed as
            // well.
            DataExchangeService.Event_DSConnectStateChange += (g, n, ip, state) => Console.WriteLine("terminal {0}/{1} {2} connect state {3}", g, n, ip, state);
            DataExchangeService.Event_DSWorkStateChange += (g, n, ip, state) => Console.WriteLine("terminal {0}/{1} {2} work state {3}", g, n, ip, state);
            DataExchangeService.Event_DSRemoved += (g, n, ip) => Console.WriteLine("terminal {0}/{1} {2} removed", g, n, ip);
            if (DataExchangeService.isOldVersion)
            {
                // Only a 0 from CreateTcpServer counts as success, and the && skips
                // StartConnectThread when it fails.
                Console.WriteLine("terminal service: {0}", 0 == DataExchangeService.CreateTcpServer() && DataExchangeService.StartConnectThread() ? "started" : "failed");
            }
            else
            {
                DataExchangeService.initPipadSDK();
            }

            string line;
            // Ends at end of input, where ReadLine gives null, or on quit with any surrounding
            // spaces.
            while (null != (line = Console.ReadLine()) && line.Trim() != "quit")
            {
                // Runs of spaces give no empty entries, so a blank line yields none and is
                // skipped.
                string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // Run indexes arguments without counting them: a missing one surfaces as
                    // IndexOutOfRangeException and a non-number as FormatException, and both only
                    // print the line.
                    if (a.Length > 0) Run(a, line.Trim());
                }
                catch (IndexOutOfRangeException)
                {
                    Console.WriteLine("missing argument: {0}", line);
                }
                catch (FormatException)
                {
                    Console.WriteLine("not a number: {0}", line);
                }
            }

            DataExchangeService.Close();
            foreach (UpperCommModel device in COMDeviceManager.COMDeviceDic.Values.Where(d => null != d))
                device.Dispose();
        }

        static void Run(string[] a, string line)
        {
            switch (a[0])
            {
                case "terminal":
                    // terminal <group> <a2> <ip> <number> [number]: the group is made on first use
                    // and the last number defaults to 0; on success the model is fetched by a[3],
                    // the key send also uses, to print its data.
                    if (!DataExchangeService.Dic_DSModelGroups.ContainsKey(a[1]))
                        DataExchangeService.AddDSGroup(a[1]);
                    if (!DataExchangeService.AddDSModel(a[1], a[2], a[3], int.Parse(a[4]), a.Length > 5 ? int.Parse(a[5]) : 0))
                    {
                        Console.WriteLine("terminal {0} not added", a[3]);
                        return;
                    }
                    DataExchangeService.GetDSModel(a[3]).Event_ReceiveData += (g, n, ip, msg) => Console.WriteLine("terminal {0}/{1} {2} data {3}", g, n, ip, msg);
                    Console.WriteLine("terminal {0} added", a[3]);
                    break;
                case "connect":
                    DataExchangeService.connectAllDevice();
                    break;
                case "send":
                    var model = DataExchangeService.GetDSModel(a[1]);
                    if (null == model)
                        Console.WriteLine("unknown terminal ip: {0}", a[1]);
                    else
                        model.SendData(line.Substring(line.IndexOf(a[1], a[0].Length) + a[1].Length).Trim());
                    break;
                case "bg":
                    DataExchangeService.setPipadOutSideScreenBackgroundImage(a[1]);
                    break;
                case "adtext":
                    DataExchangeService.setPipadOutSideScreenStaticText(a[1], a[2]);
                    break;
                case "video":
                    DataExchangeService.sendPipadOutSideScreenVideoFile(a[1]);
                    break;
                case "relay":
                    // relay <port> <n> <b> <b>: the device is found by port number, which for a
                    // network device is its packed IP; the second SetRelayStatus argument is fixed
                    // at 1.
                    var device = COMDeviceManager.GetCOMDevice(int.Parse(a[1]));
                    if (null == device)
                        Console.WriteLine("unknown device port: {0}", a[1]);
                    else
                        Console.WriteLine("relay set: {0}", device.SetRelayStatus(int.Parse(a[2]), 1, byte.Parse(a[3]), byte.Parse(a[4])));
                    break;
                case "park":
                    // park <port> <board> <entry> <exit> <capacity>: both input relays come from
                    // one port and board, entry first.
                    int port = int.Parse(a[1]), board = int.Parse(a[2]);
                    var counter = new InOutControler();
                    // If either relay is missing, the new counter is dropped and the bound one
                    // stays in park.
                    if (!counter.SetInputRelay(port, board, int.Parse(a[3]), port, board, int.Parse(a[4])))
                    {
                        Console.WriteLine("input relays not found: {0}", line);
                        return;
                    }
                    counter.MaxParkCapacity = int.Parse(a[5]);
                    counter.hEventIn += (s, e) => Console.WriteLine("park in: {0}", counter.RealParkCount);
                    counter.hEventOut += (s, e) => Console.WriteLine("park out: {0}", counter.RealParkCount);
                    if (null != park) park.Dispose();
                    park = counter;
                    Console.WriteLine("park counter bound");
                    break;
                case "in":
                case "out":
                case "clear":
                    if (null == park)
                        Console.WriteLine("no park counter: use park first");
                    else if (a[0] == "in")
                        park.ManualSetIn();
                    else if (a[0] == "out")
                        park.ManualSetOut();
                    else
                        park.ManualSetClear();
                    break;
                default:
                    Console.WriteLine("unknown command: {0}", a[0]);
                    break;
            }
        }
    }
}
