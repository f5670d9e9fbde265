using BIMS_GlobalHelper;
using BIMS_RuntimeObject;
using System.IO.Ports;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// IOM参数
    /// </summary>
    public struct IOModuleParam
    {
        /// <summary>
        /// 设备站号IP地址
        /// </summary>
        public string device_IP;
        /// <summary>
        /// 设备站号端口  modbus_tcp默认502
        /// </summary>
        public int device_port;
        /// <summary>
        /// 从机地址1-127
        /// </summary>
        public byte slave;
        /// <summary>
        /// 可读IO信号起始地址
        /// </summary>
        public ushort DI_start_address;
        /// <summary>
        /// 可读写IO信号起始地址
        /// </summary>
        public ushort DO_start_address;
        /// <summary>
        /// 可读IO信号数量
        /// </summary>
        public ushort DI_count;
        /// <summary>
        /// 可读写IO信号数量
        /// </summary>
        public ushort DO_count;
    }
}
