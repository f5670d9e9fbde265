/*
 * Test helpers that pick a free loopback port and reset CommConfig.xml and the static device
 * registry to empty.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using BIMS_HardwareDevice.CommDevices;
using BIMS_RuntimeObject;

// The devices, the config file and the terminal registry are static: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BIMS_HardwareDevice.Tests
{
    static class TestSupport
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose, and the listener stops before returning, so another
            // process could take the port first.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An empty CommConfig.xml and no registered devices.
        /// </summary>
        public static void ResetCommConfig()
        {
            // Replaces any existing file with one holding only an empty COMS root.
            BIMS_GlobalHelper.GHelper_Xml.XmlHelper.CreateXmlDoc(Path.Combine(ConfigManager.RuntimeConfigFilePath, "CommConfig.xml"), "COMS");
            // Each registered device is disposed before the dictionaries are cleared, and null
            // entries are skipped.
            foreach (UpperCommModel device in COMDeviceManager.COMDeviceDic.Values)
                if (null != device) device.Dispose();
            COMDeviceManager.COMDeviceDic.Clear();
            COMDeviceManager.COMPortDic.Clear();
            COMDeviceManager.HasUsedIPList.Clear();
        }

        public static string ConfigFile
        {
            get { return Path.Combine(ConfigManager.RuntimeConfigFilePath, "CommConfig.xml"); }
        }
    }
}
