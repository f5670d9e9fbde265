/*
 * Holds fixed text names for terminal device kinds: inside screen, card reader, PiPad and unknown.
 */
namespace BIMS_HardwareDevice.TerminalDevice.DeviceSockets
{
    public static class DSType
    {
        public static string InsideScreen = "InsideScreen";
        public static string CardReader = "CardReader";
        public static string PiPad = "PiPad";
        public static string Unknown = "Unknown";
    }
}
