using System;
using System.Configuration;

namespace BIMS_RuntimeObject
{
    /// <summary>
    /// Runtime settings, each read once from the running program's appSettings under its own name;
    /// a missing key gives the default shown.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// Folder that holds CommConfig.xml; the program's own folder by default.
        /// </summary>
        public static string RuntimeConfigFilePath { get; set; } = Read("RuntimeConfigFilePath", AppDomain.CurrentDomain.BaseDirectory);
        public static string IP_TerminalService { get; set; } = Read("IP_TerminalService", "127.0.0.1");
        public static int Port_TerminalService { get; set; } = Read("Port_TerminalService", 40000);
        /// <summary>
        /// 0 selects the socket terminal service, any other value the PiPad SDK.
        /// </summary>
        public static int PiPadSDKVersionFlag { get; set; } = Read("PiPadSDKVersionFlag", 0);
        public static int PiPadPlayVoice { get; set; } = Read("PiPadPlayVoice", 0);
        /// <summary>
        /// Score ranges "low,high" (low included, high excluded) for the three voice levels.
        /// </summary>
        public static string PiPadPlayVoiceOfScore1 { get; set; } = Read("PiPadPlayVoiceOfScore1", "90,101");
        public static string PiPadPlayVoiceOfScore2 { get; set; } = Read("PiPadPlayVoiceOfScore2", "75,90");
        public static string PiPadPlayVoiceOfScore3 { get; set; } = Read("PiPadPlayVoiceOfScore3", "0,75");
        public static int iAssessDisplaySeconds { get; set; } = Read("iAssessDisplaySeconds", 10);
        public static int iWorkIDAutoReSendSeconds { get; set; } = Read("iWorkIDAutoReSendSeconds", 10);

        static string Read(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        static int Read(string key, int defaultValue)
        {
            return Convert.ToInt32(Read(key, defaultValue.ToString()));
        }
    }
}
