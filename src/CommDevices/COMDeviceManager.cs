/*
 * Keeps an in-memory registry of upper communication devices (UpperCommModel) and resolves a port
 * down to a board and a relay on it. The registry uses two linked dictionaries, one from ID to
 * device and one from port to ID, plus a list of IP strings for network devices.
 * ImportFromDefaultConfigFile fills the registry by asking CommConfig for the entry of each ID
 * from 0 to MAX_COM_NUM - 1. CommConfig reads and writes CommConfig.xml as COMS/COM elements, each
 * holding Boards/Board, and each board holding Inputs and Outputs lists of Relay elements. Every
 * CommConfig method loads the file anew, finds an element with an XPath query, saves after any
 * change and catches exceptions, answering with an integer code. The strUpperConfig,
 * strBoardConfig and strRelayConfig structs carry values between the file and callers, and
 * ConfigBaseData holds the limits and the tables that map IO board models to transfer modes, TCP
 * ports and Modbus parameters.
 */
using System;
using System.Collections.Generic;
using BIMS_RuntimeObject;

namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// COM设备管理器
    /// </summary>
    public static class COMDeviceManager
    {
        /// <summary>
        /// 已使用网络IP地址集合
        /// </summary>
        public static List<string> HasUsedIPList = new List<string>();
        /// <summary>
        /// COM设备哈希表
        /// </summary>
        public static Dictionary<int, UpperCommModel> COMDeviceDic = null;
        /// <summary>
        /// COM端口索引哈希表
        /// </summary>
        public static Dictionary<int, int> COMPortDic = null;

        /// <summary>
        /// 构造方法
        /// </summary>
        static COMDeviceManager()
        {
            // The declarations set both dictionaries to null and this static constructor replaces
            // them. It runs before any member of the class is used, so every method can rely on
            // both maps being non-null.
            COMDeviceDic = new Dictionary<int, UpperCommModel>();
            COMPortDic = new Dictionary<int, int>();
        }

        /// <summary>
        /// 从配置文件CommConfig.xml导入COM设备配置
        /// </summary>
        /// <returns>导入COM数量</returns>
        public static int ImportFromDefaultConfigFile()
        {
            // ReadUpperConfigByID sets _Type only when the Type attribute exists, so each ID starts
            // from a fresh struct and an entry without it reads as USBSerial (0).
            strUpperConfig result = new strUpperConfig();
            // IDs run from 0 to MAX_COM_NUM - 1 (0 to 5), the same range GetFreeID hands out; a
            // COM element whose ID lies outside it is never imported.
            for (int i = 0; i < ConfigBaseData.MAX_COM_NUM; ++i)
            {
                result = new strUpperConfig();
                // Only a 0 result, the success code of ReadUpperConfigByID, registers a device; an
                // ID with no entry or an unreadable entry is skipped, and so is a Type that is
                // neither USBSerial nor NetSerial.
                if (0 == CommConfig.ReadUpperConfigByID(i, ref result))
                {
                    if (result._Type == (int)DeviceType.USBSerial)
                    {
                        // A USB serial device is built from its ID and version alone; its port
                        // goes only into COMPortDic, mapped back to the ID. Ports must differ
                        // between entries, because a repeated port makes COMPortDic.Add throw and
                        // ends the import.
                        COMDeviceDic.Add(i, UpperCommModel.CreateUpperComm(i, result._iVerID));
                        COMPortDic.Add(result._iCommPort, i);
                    }
                    else if (result._Type == (int)DeviceType.NetSerial)
                    {
                        // A network device gets the whole config, including the tcpModelParam that
                        // ReadUpperConfigByID filled from the element's Modbus attributes.
                        COMDeviceDic.Add(i, UpperCommModel.CreateUpperComm(result));
                        COMPortDic.Add(result._iCommPort, i);

                        // The IP string is made from the port number by Int32_to_IP;
                        // RemoveCOMDeviceByID later removes a string made the same way from the
                        // device's CommPort.
                        HasUsedIPList.Add(UpperCommModel.Int32_to_IP(result._iCommPort));
                    }
                }
            }
            // The count covers the whole dictionary, so it equals the number imported only when
            // the registry was empty before the call. A second call throws as soon as it reaches
            // an ID already present.
            return COMDeviceDic.Count;
        }

        /// <summary>
        /// 获取第一个空闲ID，判断IP地址是否可用时请遍历HasUsedIPList
        /// </summary>
        /// <returns>返回id</returns>
        public static int GetFreeID()
        {
            // Returns the lowest unused ID, or -1 when all MAX_COM_NUM IDs are taken. For example,
            // with devices 0, 1 and 3 registered the loop stops at 2. Only the in-memory registry
            // is checked, not the XML file.
            int freeID = -1;
            for (int i = 0; i < ConfigBaseData.MAX_COM_NUM; ++i)
            {
                if (false == COMDeviceDic.ContainsKey(i))
                {
                    freeID = i;
                    break;
                }
            }
            return freeID;
        }

        /// <summary>
        /// 判断IP端口状态：是否空闲
        /// </summary>
        /// <param name="port_com">IP端口</param>
        /// <returns>true：空闲；false：占用</returns>
        public static bool IsPortFree(int port_com)
        {
            // Answers from COMPortDic alone, so a port that is written in the file but was never
            // imported or added counts as free.
            return !COMPortDic.ContainsKey(port_com);
        }

        /// <summary>
        /// 根据ID获取COM设备
        /// </summary>
        /// <param name="id_com">COM设备ID</param>
        /// <returns>返回设备对象 UpperCommModel</returns>
        public static UpperCommModel GetCOMDeviceByID(int id_com)
        {
            // A missing ID gives null instead of the KeyNotFoundException the dictionary indexer
            // would throw.
            if (COMDeviceDic.ContainsKey(id_com))
            {
                return COMDeviceDic[id_com];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 根据IP端口获取COM设备
        /// </summary>
        /// <param name="port_com">IP端口</param>
        /// <returns>返回设备对象 UpperCommModel</returns>
        public static UpperCommModel GetCOMDeviceByPort(int port_com)
        {
            // Two-step lookup: port to ID through COMPortDic, then ID to device. If either map
            // lacks its key, the result is null.
            if (!COMPortDic.ContainsKey(port_com)) { return null; }
            if (!COMDeviceDic.ContainsKey(COMPortDic[port_com])) { return null; }
            return COMDeviceDic[COMPortDic[port_com]];
        }

        /// <summary>
        /// 根据ID移除COM设备
        /// </summary>
        /// <param name="id_com">COM设备ID</param>
        public static void RemoveCOMDeviceByID(int id_com)
        {
            // An unknown ID is ignored, so removing the same device twice does nothing the second
            // time.
            if (!COMDeviceDic.ContainsKey(id_com)) { return; }
            UpperCommModel device_com = COMDeviceDic[id_com];
            COMDeviceDic.Remove(id_com);
            // The port entry is found through the device's own CommPort, so that value must still
            // equal the port under which the device was registered.
            COMPortDic.Remove(device_com.CommPort);
            // List.Remove drops only the first equal string and does nothing when none is present,
            // as for a USB serial device, whose IP string is never recorded.
            HasUsedIPList.Remove(UpperCommModel.Int32_to_IP(device_com.CommPort));
            // The device is disposed only after it is out of all three collections, so no lookup
            // can return it after Dispose.
            device_com.Dispose();
        }

        /// <summary>
        /// 根据IP端口移除COM设备
        /// </summary>
        /// <param name="port_com">IP端口</param>
        public static void RemoveCOMDeviceByPort(int port_com)
        {
            // Resolves the port to its ID and reuses RemoveCOMDeviceByID, so both removal paths
            // clean the same three collections; an unknown port is ignored.
            if (COMPortDic.ContainsKey(port_com)) { RemoveCOMDeviceByID(COMPortDic[port_com]); }
        }

        /// <summary>
        /// 添加COM设备
        /// </summary>
        /// <param name="device_com">COM设备对象</param>
        public static void AddCOMDevice(UpperCommModel device_com)
        {
            // Device, port and IP are registered in that order; if the ID already exists Add
            // throws before anything is stored, and a duplicate port takes the device out of
            // COMDeviceDic again before it throws.
            COMDeviceDic.Add(device_com.ID, device_com);
            if (COMPortDic.ContainsKey(device_com.CommPort)) { COMDeviceDic.Remove(device_com.ID); }
            COMPortDic.Add(device_com.CommPort, device_com.ID); 
            // As in the import, only a NetSerial device's port is an IP address to record.
            if (device_com.CommType == (int)DeviceType.NetSerial)
                HasUsedIPList.Add(UpperCommModel.Int32_to_IP(device_com.CommPort));
        }

        /// <summary>
        /// 根据IP端口获取COM设备
        /// </summary>
        /// <param name="port">IP端口</param>
        /// <returns>COM设备对象，一般对应上位机通讯设备，如串口USB转485</returns>
        public static UpperCommModel GetCOMDevice(int port)
        {
            // Same lookup as GetCOMDeviceByPort: port to ID, then ID to device, with null when
            // either step misses.
            if (!COMPortDic.ContainsKey(port)) { return null; }
            if (!COMDeviceDic.ContainsKey(COMPortDic[port]))
            {
                return null;
            }
            return COMDeviceDic[COMPortDic[port]];
        }

        /// <summary>
        /// 获取下位机子设备，如：IO模块，无线传输模块（500M），工业稳压电源（HYT-2838）等
        /// </summary>
        /// <param name="port">COM通讯端口</param>
        /// <param name="addr_board">子设备编号</param>
        /// <returns></returns>
        public static BoardModel GetBoard(int port, int addr_board)
        {
            // An unknown port gives null here and therefore in GetRelay too; otherwise the board
            // comes from the device's indexer with addr_board.
            UpperCommModel com = GetCOMDevice(port);
            if (null == com)
            {
                return null;
            }
            return com[addr_board];
        }

        /// <summary>
        /// 获取IO模块中继电器
        /// </summary>
        /// <param name="port">COM通讯端口（可以在CommConfig.xml文件中查看或设置）</param>
        /// <param name="addr_board">子设备编号：IO模块(485总线可智能分配)</param>
        /// <param name="flag_io">0：输入IData；1：输出OData;  2表示什么都不是</param>
        /// <param name="index_relay">继电器在子设备中索引编号</param>
        /// <returns>继单器即IO点，一般对应逻辑电路中一个管脚；值为0或1</returns>
        public static RelayModel GetRelay(int port, int addr_board, byte flag_io, byte index_relay)
        {
            // Chains GetBoard and BoardModel.GetRelay and returns null as soon as the board cannot
            // be found, without calling into the board.
            BoardModel board = GetBoard(port, addr_board);
            if (null == board)
            {
                return null;
            }
            return board.GetRelay(flag_io, index_relay);
        }
    }

    /// <summary>
    /// 包含基本数据
    /// </summary>
    public class ConfigBaseData
    {
        /// <summary>
        /// 最大通讯端口数量
        /// </summary>
        public const int MAX_COM_NUM = 6;
        /// <summary>
        /// 最大IO子设备数量
        /// </summary>
        public const int MAX_BOARD_NUM = 16;
        /// <summary>
        /// 单个IO子设备中继电器(IO点即继电器)数目
        /// </summary>
        public const int MAX_RELAY_NUM = 32;
        /// <summary>
        /// 以太网通讯时通讯协议TCP默认端口
        /// </summary>
        public const int COMM_TCP_PORT = 6000;

        /// <summary>
        /// 设备类型集合
        /// </summary>
        public static readonly Dictionary<int, string> DevicesTypeDic = new Dictionary<int, string> { { (int)DeviceType.USBSerial, "串口USB型" }, { (int)DeviceType.NetSerial, "网络数字信号型" } };
        /// <summary>
        /// 通讯协议类型
        /// </summary>
        public static readonly string[] TransModes = { "f-dx", "h-dx", "a-dx", "tcp" };
        /// <summary>
        /// IO板本类型
        /// </summary>
        public static readonly Dictionary<int, string> BoardVersions = new Dictionary<int, string> { { (int)BoardVersion.KGU, "KGU-S：秦皇岛信科" }, { (int)BoardVersion.XZ, "XZ485-X4Y4" }, { (int)BoardVersion.LW_N7282, "LW-N7282" }, { (int)BoardVersion.LW_N7244, "LW-N7244" }, { (int)BoardVersion.LW_M7288, "LW-M7288" }, { (int)BoardVersion.KGW_CS_Mod0, "KGW-CS I4O4" }, { (int)BoardVersion.KGW_CS_Mod1, "KGW-CS I8O0" } };
        /// <summary>
        /// IO板 与 通讯模式 对应关系
        /// </summary>
        public static readonly Dictionary<int, string> TransModesDic = new Dictionary<int, string> {
            { (int)BoardVersion.KGU, TransModes[1]},
            { (int)BoardVersion.XZ, TransModes[0]},
            { (int)BoardVersion.LW_N7282, TransModes[3]}
            ,{ (int)BoardVersion.LW_N7244, TransModes[3]}
            ,{ (int)BoardVersion.LW_M7288, TransModes[3]}
            ,{ (int)BoardVersion.KGW_CS_Mod0, TransModes[3]}
            ,{ (int)BoardVersion.KGW_CS_Mod1, TransModes[3]}
        };
        /// <summary>
        /// IO板 与 tcp默认端口 对应关系
        /// </summary>
        public static readonly Dictionary<string, int> TCP_PORT_DIC = new Dictionary<string, int>
        {
            { BoardVersions[(int)BoardVersion.KGU], 0},
            { BoardVersions[(int)BoardVersion.XZ], 0},
            { BoardVersions[(int)BoardVersion.LW_N7282], 502},
            { BoardVersions[(int)BoardVersion.LW_N7244], 502},
            { BoardVersions[(int)BoardVersion.LW_M7288], 502},
            { BoardVersions[(int)BoardVersion.KGW_CS_Mod0], 6000},
            { BoardVersions[(int)BoardVersion.KGW_CS_Mod1], 6000}
        };

        /// <summary>
        /// 实例化Modbus Tcp实例时构建IOModuleParam类型的参数
        /// </summary>
        /// <param name="BoardVersion">BoardVersions[(int)BoardVersion.LW_N7282]进行实际传入参数</param>
        /// <returns>返回实例化参数IOModuleParam类型</returns>
        public static IOModuleParam GetIOModlueParam(string BoardVersion)
        {
            // The new IOModuleParam always receives a device port. Slave, DI/DO counts and start
            // addresses are set only for the five names below; for KGU-S, XZ485-X4Y4 or an unknown
            // name those fields keep whatever the new instance holds. A null name makes
            // Dictionary.ContainsKey throw ArgumentNullException.
            IOModuleParam para = new IOModuleParam();
            // The port comes from TCP_PORT_DIC (502 for the LW models, 6000 for KGW-CS); a name
            // not listed there gets COMM_TCP_PORT (6000).
            para.device_port = TCP_PORT_DIC.ContainsKey(BoardVersion) ? TCP_PORT_DIC[BoardVersion] : COMM_TCP_PORT;
            // Names are compared exactly and case-sensitively with the texts stored in
            // BoardVersions, so the caller passes a display string, not the enum value. For
            // example, LW-N7282 yields port 502, slave 1, 8 inputs read from address 100 and 2
            // outputs from address 116.
            if (BoardVersion.Equals("LW-N7282"))
            {
                para.slave = 1;
                para.DI_count = 8;
                para.DO_count = 2;
                para.DI_start_address = 100;
                para.DO_start_address = 116;
            }
            else if (BoardVersion.Equals("LW-N7244"))
            {
                // LW-N7244 splits its eight points evenly: 4 inputs from address 100 and 4 outputs
                // starting 8 addresses later at 108.
                para.slave = 1;
                para.DI_count = 4;
                para.DO_count = 4;
                para.DI_start_address = 100;
                para.DO_start_address = 108;
            }
            else if (BoardVersion.Equals("LW-M7288"))
            {
                // LW-M7288 starts its inputs at 300 and its outputs 16 addresses later at 316, the
                // same spacing LW-N7282 uses from 100 to 116.
                para.slave = 1;
                para.DI_count = 8;
                para.DO_count = 8;
                para.DI_start_address = 300;
                para.DO_start_address = 316;
            }
            else if (BoardVersion.Equals("KGW-CS I4O4"))
            {
                // Both KGW-CS variants start their input and output lists at address 0 and get
                // port 6000 from TCP_PORT_DIC, the same number as COMM_TCP_PORT.
                para.slave = 1;
                para.DI_count = 4;
                para.DO_count = 4;
                para.DI_start_address = 0;
                para.DO_start_address = 0;
            }
            else if (BoardVersion.Equals("KGW-CS I8O0"))
            {
                // I8O0 has 8 inputs and DO_count 0, so its output range has zero length.
                para.slave = 1;
                para.DI_count = 8;
                para.DO_count = 0;
                para.DI_start_address = 0;
                para.DO_start_address = 0;
            }

            // The same object is returned on every path, whether or not a name matched.
            return para;
        }
    }

    /// <summary>
    /// 上位机设备配置
    /// </summary>
    public struct strUpperConfig
    {
        /// <summary>
        /// 上位机设备ID
        /// </summary>
        public int ID;
        /// <summary>
        /// 上位机设备类型标识
        /// </summary>
        public int _Type;
        /// <summary>
        /// Modbus通讯串口端口
        /// </summary>
        public int _iCommPort;
        /// <summary>
        /// Modbus版本号
        /// </summary>
        public int _iVerID;
        /// <summary>
        /// 通信Interval
        /// </summary>
        public int _PollingInterval;
        /// <summary>
        /// 通讯模式
        /// </summary>
        public string _TransMode;
        /// <summary>
        /// Written as the IsAutoOpen attribute with bool.ToString ("True" or "False") and read back
        /// with Convert.ToBoolean, which accepts those texts.
        /// </summary>
        public bool _IsAutoOpen;

        /// <summary>
        /// 网络TCP类型下modbus参数类型
        /// </summary>
        public IOModuleParam tcpModelParam;

        /// <summary>
        /// 构造方法一：含字段TransMode、IsAutoOpen、tcpModelParam等
        /// </summary>
        public strUpperConfig(int id, int comm_port, int type, int id_ver, 
            int interval_polling, 
            string mode_trans, bool is_auto_open, IOModuleParam m)
        {
            // The constructor sets all eight fields, including tcpModelParam, which ResetValue and
            // UpdateValue leave untouched.
            ID = id;
            _Type = type;
            _iCommPort = comm_port;
            _iVerID = id_ver;
            _PollingInterval = interval_polling;
            _TransMode = mode_trans;
            _IsAutoOpen = is_auto_open;
            tcpModelParam = m;
        }

        /// <summary>
        /// 重置值
        /// </summary>
        public void ResetValue()
        {
            // ID -1 lies outside the 0 to MAX_COM_NUM - 1 range that the registry uses.
            // tcpModelParam is not reset, so any earlier value survives the reset.
            ID = -1;
            _Type = -1;
            _iCommPort = 0;
            _iVerID = 0;
            _PollingInterval = 100;
            // TransModes[1] is "h-dx", the mode that TransModesDic assigns to KGU-S boards; the
            // default polling interval is 100.
            _TransMode = ConfigBaseData.TransModes[1];
            _IsAutoOpen = false;
        }

        /// <summary>
        /// 更新值
        /// </summary>
        public void UpdateValue(int id, int comm_port, int type, int id_ver, 
            int interval_polling, 
            string mode_trans, bool is_auto_open)
        {
            // Same assignments as the constructor except tcpModelParam, which keeps its current
            // value.
            ID = id;
            _Type = type;
            _iCommPort = comm_port;
            _iVerID = id_ver;
            _PollingInterval = interval_polling;
            _TransMode = mode_trans;
            _IsAutoOpen = is_auto_open;
        }
    }

    /// <summary>
    /// IO板即子设备参数类型
    /// </summary>
    public struct strBoardConfig
    {
        /// <summary>
        /// 通讯端口号
        /// </summary>
        public int _iCommPort;
        /// <summary>
        /// 子设备编号；子设备包括：IO模块，无线传输模块（500M），工业稳压电源（HYT-2838）等
        /// </summary>
        public int _iAddr;
        /// <summary>
        /// 输入继电器数量，输入IO
        /// </summary>
        public int _iDevNumIn;
        /// <summary>
        /// 输出继电器数量，输出IO
        /// </summary>
        public int _iDevNumOut;
        /// <summary>
        /// 版本ID
        /// </summary>
        public int _iVerID;

        /// <summary>
        /// 构造方法
        /// </summary>
        public strBoardConfig(int comm_port, int addr, int nb_in, int nb_out, int id_ver)
        {
            // The in and out counts are not written by SaveBoardConfig. When read from the file,
            // they are the numbers of child nodes under the board's Inputs and Outputs elements.
            _iCommPort = comm_port;
            _iAddr = addr;
            _iDevNumIn = nb_in;
            _iDevNumOut = nb_out;
            _iVerID = id_ver;
        }

        /// <summary>
        /// 重置值
        /// </summary>
        public void ResetValue()
        {
            // Port 0 and address 0 are ordinary numbers to the XPath lookups, so a reset struct is
            // not marked as empty in any way they would notice.
            _iCommPort = 0;
            _iAddr = 0;
            _iDevNumIn = 0;
            _iDevNumOut = 0;
            _iVerID = 0;
        }

        /// <summary>
        /// 更新值
        /// </summary>
        public void UpdateValue(int comm_port, int addr, int nb_in, int nb_out, int id_ver)
        {
            // Overwrites all five fields with the given values, as the constructor does, but on an
            // existing struct.
            _iCommPort = comm_port;
            _iAddr = addr;
            _iDevNumIn = nb_in;
            _iDevNumOut = nb_out;
            _iVerID = id_ver;
        }
    }

    /// <summary>
    /// 继电器即IO点配置：如一般对应逻辑电路中一个管脚；值为0或1
    /// </summary>
    public struct strRelayConfig
    {
        /// <summary>
        /// 通讯端口号
        /// </summary>
        public int _iCommPort;
        /// <summary>
        /// 子设备编号：子设备包括：IO模块，无线传输模块（500M），工业稳压电源（HYT-2838）等
        /// </summary>
        public int _iBoardAddr;
        /// <summary>
        /// 端口类型：0：输入；1：输出
        /// </summary>
        public byte _btIOFlag;
        /// <summary>
        /// 继电器索引号
        /// </summary>
        public byte _btIndex;
        /// <summary>
        /// 描述信息
        /// </summary>
        public string _strDescribe;
        /// <summary>
        /// 开关标志位是否取反，即0：关；1：开 取反
        /// </summary>
        public bool _bStatusReverse;

        /// <summary>
        /// 构造方法
        /// </summary>
        public strRelayConfig(int comm_port, int addr_board, byte io_flag, byte index, string describe, bool is_status_reverse)
        {
            // _btIOFlag is 0 for inputs and 1 for outputs; through ConvertIOFlagToString it
            // chooses the Inputs or Outputs element in every relay query.
            _iCommPort = comm_port;
            _iBoardAddr = addr_board;
            _btIndex = index;
            _btIOFlag = io_flag;
            _strDescribe = describe;
            _bStatusReverse = is_status_reverse;
        }

        /// <summary>
        /// 重置值
        /// </summary>
        public void ResetValue()
        {
            // The description defaults to "未知", the same text ConvertIOFlagToString_CN gives for
            // an undefined flag.
            _iCommPort = 0;
            _iBoardAddr = 0;
            _btIndex = 0;
            _btIOFlag = 0;
            _strDescribe = "未知";
            _bStatusReverse = false;
        }

        /// <summary>
        /// 更新值
        /// </summary>
        public void UpdateValue(int comm_port, int addr_board, byte io_flag, byte index, string describe, bool is_status_reverse)
        {
            // Port, board, flag and index together identify a relay element; on an existing relay,
            // SaveRelayConfig rewrites only Describe and IsStatusReverse.
            _iCommPort = comm_port;
            _iBoardAddr = addr_board;
            _btIndex = index;
            _btIOFlag = io_flag;
            _strDescribe = describe;
            _bStatusReverse = is_status_reverse;
        }

        /// <summary>
        /// 转换IOFlag为字符串形式
        /// </summary>
        /// <param name="bt_io_flag">0：Inputs; 1：Outputs;  2：什么都不是</param>
        /// <returns>返回Inputs，Outputs，NotDefine</returns>
        public static string ConvertIOFlagToString(byte bt_io_flag)
        {
            // The results are used as element names in XPath paths. "Inputs" and "Outputs" match
            // the children that SaveBoardConfig creates. "NotDefine", returned for any other flag
            // such as 2, matches none of them, so relay lookups with such a flag find nothing on
            // boards made that way.
            switch (bt_io_flag)
            {
                case 0:
                    return "Inputs";
                case 1:
                    return "Outputs";
                default:
                    return "NotDefine";
            }
        }

        /// <summary>
        /// 转换IOFalg为中文字符串形式
        /// </summary>
        /// <param name="bt_io_flag">0：Inputs; 1：Outputs;  2：什么都不是</param>
        /// <returns>返回输入，输出，未知</returns>
        public static string ConvertIOFlagToString_CN(byte bt_io_flag)
        {
            // Display counterpart with the same flag mapping; no XPath path here uses it.
            switch (bt_io_flag)
            {
                case 0:
                    return "输入";
                case 1:
                    return "输出";
                default:
                    return "未知";
            }
        }
    }

    /// <summary>
    /// 配置管理器
    /// </summary>
    public static class CommConfig
    {
        /// <summary>
        /// xml文件路径
        /// </summary>
        private static string strDocument;

        /// <summary>
        /// 构造方法
        /// </summary>
        static CommConfig()
        {
            // The path is built once, when CommConfig is first used, and every method shares it.
            strDocument = string.Format("{0}/CommConfig.xml", ConfigManager.RuntimeConfigFilePath);
            // A missing file is created with "COMS", the name each query path starts with, before
            // any method loads it. An exception here makes every later use of CommConfig fail with
            // TypeInitializationException.
            if (false == System.IO.File.Exists(strDocument))
            {
                BIMS_GlobalHelper.GHelper_Xml.XmlHelper.CreateXmlDoc(strDocument, "COMS");
            }
        }

        /// <summary>
        /// 通过ID是否存在上位机设备
        /// </summary>
        /// <param name="id">上位机设备ID</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0不存在，1存在</returns>
        public static int SeekUpperByID(int id)
        {
            // Each method builds its own XmlDocument and loads the file from disk, so nothing is
            // cached and each call sees what earlier calls saved.
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            // With no resolver, Load does not fetch external resources such as a DTD or entities
            // the file refers to.
            xmlDoc.XmlResolver = null;
            try
            {
                // A missing or malformed file throws here and ends in the catch, which traces it
                // and returns CXMLReadingError.
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // The path is relative to the document, so the root element must be COMS; for id 2
                // it reads COMS/COM[@ID="2"]. If several elements share the ID, SelectSingleNode
                // takes the first.
                string str = string.Format("COMS/COM[@ID=\"{0}\"]", id);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return 0;
                }
                // 1 means at least one COM element carries this ID; only its presence is checked,
                // not its content.
                return 1;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 通过上位机设备IP端口是否存在上位机设备
        /// </summary>
        /// <param name="comm_port">上位机设备IP端口</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0不存在，1存在</returns>
        public static int SeekUpperByPort(int comm_port)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // Same check keyed by the Port attribute, compared as text, so a file value "07"
                // would not match 7.
                string str = string.Format("COMS/COM[@Port=\"{0}\"]", comm_port);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return 0;
                }
                return 1;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 从XML配置文件中读取Com资源配置
        /// </summary>
        /// <param name="id">com资源ID</param>
        /// <param name="strConfig">返回结果 需要填充的配置结构</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常，0无问题</returns>
        public static int ReadUpperConfigByID(int id, ref strUpperConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // strConfig is passed by ref and filled field by field, so if reading fails
                // partway the caller still sees the fields set before the failure.
                string str = string.Format("COMS/COM[@ID=\"{0}\"]", id);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }
                strConfig.ID = id;
                // Without a Type attribute, the caller's _Type is left as it was.
                if (null != node.Attributes["Type"])
                    //兼容旧版配置文件
                    strConfig._Type = Convert.ToInt32(node.Attributes["Type"].Value);
                // Port, PollingInterval, IsAutoOpen, TransMode and VerID are required. A missing
                // one throws NullReferenceException and a non-numeric one FormatException, and
                // both end as CXMLReadingError.
                strConfig._iCommPort = Convert.ToInt32(node.Attributes["Port"].Value);
                strConfig._PollingInterval = Convert.ToInt32(node.Attributes["PollingInterval"].Value);
                strConfig._IsAutoOpen = Convert.ToBoolean(node.Attributes["IsAutoOpen"].Value);
                strConfig._TransMode = node.Attributes["TransMode"].Value;
                strConfig._iVerID = Convert.ToInt32(node.Attributes["VerID"].Value);
                // Only NetSerial entries carry the Modbus attributes. Slave must fit a byte (0 to
                // 255) and the addresses and counts a ushort (0 to 65535), or Convert throws and
                // the read fails. For other types, tcpModelParam keeps the caller's value.
                if (strConfig._Type == (int)DeviceType.NetSerial)
                {
                    IOModuleParam m = new IOModuleParam();
                    m.slave = Convert.ToByte(node.Attributes["Slave"].Value);
                    m.device_IP = node.Attributes["IP"].Value;
                    m.DI_start_address = Convert.ToUInt16(node.Attributes["DI_Start_Address"].Value);
                    m.DO_start_address = Convert.ToUInt16(node.Attributes["DO_Start_Address"].Value);
                    m.DI_count = Convert.ToUInt16(node.Attributes["DI_Count"].Value);
                    m.DO_count = Convert.ToUInt16(node.Attributes["DO_Count"].Value); ;
                    strConfig.tcpModelParam = m;
                }
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 从XML配置文件中移除Com资源
        /// </summary>
        /// <param name="id">com资源ID</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int RemoveUpperConfigByID(int id)
        {
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                string str = string.Format("COMS/COM[@ID=\"{0}\"]", id);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }
                // Removing the COM element also removes its Boards and every board and relay
                // beneath it. The file is saved only when RemoveChild returned the node.
                if (null != node.ParentNode.RemoveChild(node))
                {
                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                return (int)GErrorCodes.EXMLCanNotRemoveItem;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 将USBto485转换器配置保存在XML配置文件中
        /// </summary>
        /// <param name="strConfig">USBto485转换器配置</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0无问题</returns>
        public static int SaveUpperConfig(strUpperConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // The entry is matched by Port, not by ID. An existing COM with this port is
                // updated in place and keeps its ID attribute, so strConfig.ID only matters for a
                // new entry.
                string str = string.Format("COMS/COM[@Port=\"{0}\"]", strConfig._iCommPort);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    // A new entry gets an empty Boards child, which SaveBoardConfig needs before
                    // any board can be added under this port.
                    System.Xml.XmlElement newNode = xmlDoc.CreateElement("COM");
                    newNode.SetAttribute("ID", strConfig.ID.ToString());
                    newNode.SetAttribute("Type", strConfig._Type.ToString());
                    newNode.SetAttribute("Port", strConfig._iCommPort.ToString());
                    newNode.SetAttribute("PollingInterval", strConfig._PollingInterval.ToString());
                    newNode.SetAttribute("IsAutoOpen", strConfig._IsAutoOpen.ToString());
                    newNode.SetAttribute("TransMode", strConfig._TransMode);
                    newNode.SetAttribute("VerID", strConfig._iVerID.ToString());
                    // The Modbus attributes are written only for NetSerial. For a new entry the IP
                    // comes from tcpModelParam.device_IP, and a null device_IP throws and ends as
                    // CXMLReadingError.
                    if (strConfig._Type == (int)DeviceType.NetSerial)
                    {
                        newNode.SetAttribute("Slave", strConfig.tcpModelParam.slave.ToString());
                        newNode.SetAttribute("IP", strConfig.tcpModelParam.device_IP.ToString());
                        newNode.SetAttribute("DI_Start_Address", strConfig.tcpModelParam.DI_start_address.ToString());
                        newNode.SetAttribute("DI_Count", strConfig.tcpModelParam.DI_count.ToString());
                        newNode.SetAttribute("DO_Start_Address", strConfig.tcpModelParam.DO_start_address.ToString());
                        newNode.SetAttribute("DO_Count", strConfig.tcpModelParam.DO_count.ToString());
                    }

                    // New entries are appended to the root element, so their order in the file is
                    // the order in which they were saved.
                    xmlDoc.DocumentElement.AppendChild(newNode);
                    System.Xml.XmlElement boardsNode = xmlDoc.CreateElement("Boards");
                    newNode.AppendChild(boardsNode);

                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                // On update, attributes that are already in the file but not set here are kept;
                // for example, the Modbus attributes remain when Type changes away from NetSerial.
                node.SetAttribute("Type", strConfig._Type.ToString());
                node.SetAttribute("PollingInterval", strConfig._PollingInterval.ToString());
                node.SetAttribute("IsAutoOpen", strConfig._IsAutoOpen.ToString());
                node.SetAttribute("TransMode", strConfig._TransMode);
                node.SetAttribute("VerID", strConfig._iVerID.ToString());
                if (strConfig._Type == (int)DeviceType.NetSerial)
                {
                    node.SetAttribute("Slave", strConfig.tcpModelParam.slave.ToString());
                    // On update, the IP attribute is built from the port with Int32_to_IP instead
                    // of from tcpModelParam.device_IP as for a new entry.
                    node.SetAttribute("IP", UpperCommModel.Int32_to_IP(strConfig._iCommPort));
                    node.SetAttribute("DI_Start_Address", strConfig.tcpModelParam.DI_start_address.ToString());
                    node.SetAttribute("DI_Count", strConfig.tcpModelParam.DI_count.ToString());
                    node.SetAttribute("DO_Start_Address", strConfig.tcpModelParam.DO_start_address.ToString());
                    node.SetAttribute("DO_Count", strConfig.tcpModelParam.DO_count.ToString());
                }
                xmlDoc.Save(strDocument);
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 将USBto485转换器配置保存在XML配置文件中
        /// </summary>
        /// <param name="id">COM资源ID</param>
        /// <param name="strConfig">NEED:填充的转换器参数</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0无问题</returns>
        public static int SaveUpperConfigByID(int id, strUpperConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // The id argument selects and names the entry; strConfig.ID is not read anywhere
                // in this method.
                string str = string.Format("COMS/COM[@ID=\"{0}\"]", id);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    System.Xml.XmlElement newNode = xmlDoc.CreateElement("COM");
                    newNode.SetAttribute("ID", id.ToString());
                    newNode.SetAttribute("Type", strConfig._Type.ToString());
                    newNode.SetAttribute("Port", strConfig._iCommPort.ToString());
                    newNode.SetAttribute("PollingInterval", strConfig._PollingInterval.ToString());
                    newNode.SetAttribute("IsAutoOpen", strConfig._IsAutoOpen.ToString());
                    newNode.SetAttribute("TransMode", strConfig._TransMode);
                    newNode.SetAttribute("VerID", strConfig._iVerID.ToString());
                    if (strConfig._Type == (int)DeviceType.NetSerial)
                    {
                        newNode.SetAttribute("Slave", strConfig.tcpModelParam.slave.ToString());
                        newNode.SetAttribute("IP", strConfig.tcpModelParam.device_IP.ToString());
                        newNode.SetAttribute("DI_Start_Address", strConfig.tcpModelParam.DI_start_address.ToString());
                        newNode.SetAttribute("DI_Count", strConfig.tcpModelParam.DI_count.ToString());
                        newNode.SetAttribute("DO_Start_Address", strConfig.tcpModelParam.DO_start_address.ToString());
                        newNode.SetAttribute("DO_Count", strConfig.tcpModelParam.DO_count.ToString());
                    }
                    // As in SaveUpperConfig, a new entry gets an empty Boards child for
                    // SaveBoardConfig to fill.
                    xmlDoc.DocumentElement.AppendChild(newNode);
                    System.Xml.XmlElement boardsNode = xmlDoc.CreateElement("Boards");
                    newNode.AppendChild(boardsNode);
                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                node.SetAttribute("Type", strConfig._Type.ToString());
                // Unlike SaveUpperConfig, this also rewrites Port. The boards stay under the same
                // COM element, so port-based queries then find them under the new port.
                node.SetAttribute("Port", strConfig._iCommPort.ToString());
                node.SetAttribute("PollingInterval", strConfig._PollingInterval.ToString());
                node.SetAttribute("IsAutoOpen", strConfig._IsAutoOpen.ToString());
                node.SetAttribute("TransMode", strConfig._TransMode);
                node.SetAttribute("VerID", strConfig._iVerID.ToString());
                if (strConfig._Type == (int)DeviceType.NetSerial)
                {
                    node.SetAttribute("Slave", strConfig.tcpModelParam.slave.ToString());
                    node.SetAttribute("IP", UpperCommModel.Int32_to_IP(strConfig._iCommPort));
                    node.SetAttribute("DI_Start_Address", strConfig.tcpModelParam.DI_start_address.ToString());
                    node.SetAttribute("DI_Count", strConfig.tcpModelParam.DI_count.ToString());
                    node.SetAttribute("DO_Start_Address", strConfig.tcpModelParam.DO_start_address.ToString());
                    node.SetAttribute("DO_Count", strConfig.tcpModelParam.DO_count.ToString());
                }
                xmlDoc.Save(strDocument);
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 从XML配置文件中读取设备配置：板卡，输入输出
        /// </summary>
        /// <param name="comm_port">通讯端口</param>
        /// <param name="board_addr">板卡ID</param>
        /// <param name="strConfig">返回板卡配置</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int ReadBoardConfigByUpperPort(int comm_port, int board_addr, ref strBoardConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // For port 3 and board 1 the path is COMS/COM[@Port="3"]/Boards/Board[@Addr="1"].
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]", comm_port, board_addr);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }

                strConfig._iCommPort = comm_port;
                strConfig._iAddr = board_addr;
                strConfig._iVerID = Convert.ToInt32(node.Attributes["VerID"].Value);
                // The counts are derived, not stored: they count the child nodes of the board's
                // first and second children, which SaveBoardConfig creates as Inputs and Outputs
                // in that order. For example, a board with four Relay elements under Inputs reads
                // _iDevNumIn = 4. A board lacking either child fails into the catch.
                strConfig._iDevNumIn = node.ChildNodes[0].ChildNodes.Count;
                strConfig._iDevNumOut = node.ChildNodes[1].ChildNodes.Count;

                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 从XML配置文件中移除设备配置：板卡，输入输出， 物理方式移除
        /// </summary>
        /// <param name="comm_port">通讯端口</param>
        /// <param name="board_addr">板卡ID</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int RemoveBoardConfigByUpperPort(int comm_port, int board_addr)
        {
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]", comm_port, board_addr);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }
                // Removes the board together with its Inputs, Outputs and all their relays; the
                // COM entry and its other boards remain.
                if (null != node.ParentNode.RemoveChild(node))
                {
                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                return (int)GErrorCodes.EXMLCanNotRemoveItem;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 从XML配置文件中读取设备配置：板卡，输入输出
        /// </summary>
        /// <param name="upper_id">上位机通讯设备ID标识</param>
        /// <param name="board_addr">板卡ID</param>
        /// <param name="strConfig">板卡配置</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int ReadBoardConfigByUpperID(int upper_id, int board_addr, ref strBoardConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                string str = string.Format("COMS/COM[@ID=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]", upper_id, board_addr);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }

                // Here the board is found by the COM's ID, so the port is read from the COM
                // element two levels up (Board, Boards, COM).
                strConfig._iCommPort = Convert.ToInt32(node.ParentNode.ParentNode.Attributes["Port"].Value);
                strConfig._iAddr = board_addr;
                strConfig._iVerID = Convert.ToInt32(node.Attributes["VerID"].Value);
                // Counted by position in the same way as in ReadBoardConfigByUpperPort.
                strConfig._iDevNumIn = node.ChildNodes[0].ChildNodes.Count;
                strConfig._iDevNumOut = node.ChildNodes[1].ChildNodes.Count;
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 将板卡的配置信息保存在XML配置文件中
        /// </summary>
        /// <param name="strConfig">板卡配置结构</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没找到该USBto485配置，-21该板卡配置已经存在，-100异常，0无问题</returns>
        public static int SaveBoardConfig(strBoardConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // A board is only ever added, never updated: an existing Addr under this port
                // returns -21 without touching the file.
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]", strConfig._iCommPort, strConfig._iAddr);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    // The COM must already exist with a Boards child, as SaveUpperConfig and
                    // SaveUpperConfigByID create it; otherwise the result is CParamNotFound.
                    string strCom = string.Format("COMS/COM[@Port=\"{0}\"]/Boards", strConfig._iCommPort);
                    System.Xml.XmlElement nCom = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(strCom);
                    if (null == nCom)
                    {
                        return (int)GErrorCodes.CParamNotFound;
                    }
                    System.Xml.XmlElement newNode = xmlDoc.CreateElement("Board");
                    newNode.SetAttribute("Addr", strConfig._iAddr.ToString());
                    newNode.SetAttribute("VerID", strConfig._iVerID.ToString());
                    // Inputs is appended before Outputs, and the board readers rely on this order
                    // when they count child nodes by position. _iDevNumIn and _iDevNumOut are not
                    // written; the counts follow the relays that SaveRelayConfig adds later.
                    System.Xml.XmlElement inputNode = xmlDoc.CreateElement("Inputs");
                    newNode.AppendChild(inputNode);
                    System.Xml.XmlElement outputNode = xmlDoc.CreateElement("Outputs");
                    newNode.AppendChild(outputNode);
                    nCom.AppendChild(newNode);
                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                return -21;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 判断继电器是否存在：按通讯端口查找
        /// </summary>
        /// <param name="comm_port">通讯端口</param>
        /// <param name="addr_board">板卡ID</param>
        /// <param name="flag_io">输入输出标识，0：输入；1：输出</param>
        /// <param name="index_in_board">继电器ID</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0不存在，1存在</returns>
        public static int SeekRelayByUpperPort(int comm_port, int addr_board, byte flag_io, byte index_in_board)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // For port 3, board 1, flag 1 and index 5 the path is
                // COMS/COM[@Port="3"]/Boards/Board[@Addr="1"]/Outputs/Relay[@Index="5"].
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}/Relay[@Index=\"{3}\"]",
                    comm_port, addr_board, strRelayConfig.ConvertIOFlagToString(flag_io), index_in_board);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return 0;
                }
                return 1;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 判断继电器是否存在
        /// </summary>
        /// <param name="upper_id">上位机设备ID</param>
        /// <param name="addr_board">下位机子设备板卡ID</param>
        /// <param name="flag_io">输入输出标识</param>
        /// <param name="index">继电器ID</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-100异常，0不存在，1存在</returns>
        public static int SeekRelayByUpperID(int upper_id, int addr_board, byte flag_io, byte index)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // Same check, with the COM chosen by its ID attribute instead of its port.
                string str = string.Format("COMS/COM[@ID=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}/Relay[@Index=\"{3}\"]",
                    upper_id, addr_board, strRelayConfig.ConvertIOFlagToString(flag_io), index);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return 0;
                }
                return 1;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 读取继电器配置（逻辑电路中一个管脚）：Translate by Port
        /// </summary>
        /// <param name="comm_port">通讯端口</param>
        /// <param name="addr_board">板卡ID</param>
        /// <param name="flag_io">输入输出标识，0：输入；1：输出</param>
        /// <param name="index">继电器ID</param>
        /// <param name="strConfig">模型需要填充的结构</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int ReadRelayConfigByUpperPort(int comm_port, int addr_board, byte flag_io, byte index, ref strRelayConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}/Relay[@Index=\"{3}\"]",
                    comm_port, addr_board, strRelayConfig.ConvertIOFlagToString(flag_io), index);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }
                // Port, board, index and flag are copied from the arguments; only Describe and
                // IsStatusReverse come from the element, and both attributes must exist or the
                // read fails into the catch.
                strConfig._iCommPort = comm_port;
                strConfig._iBoardAddr = addr_board;
                strConfig._btIndex = index;
                strConfig._btIOFlag = flag_io;
                strConfig._strDescribe = node.Attributes["Describe"].Value;
                strConfig._bStatusReverse = Convert.ToBoolean(node.Attributes["IsStatusReverse"].Value);
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 读取继电器配置（逻辑电路中一个管脚）
        /// </summary>
        /// <param name="upper_id">上位机配置ID</param>
        /// <param name="addr_board">下位机子设备板卡ID</param>
        /// <param name="flag_io">输入输出标识，0：输入；1：输出</param>
        /// <param name="index">继电器ID</param>
        /// <param name="strConfig">模型需要填充的结构</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没有找到此设备，-100异常</returns>
        public static int ReadRelayConfigByUpperID(int upper_id, int addr_board, byte flag_io, byte index, ref strRelayConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                string str = string.Format("COMS/COM[@ID=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}/Relay[@Index=\"{3}\"]",
                    upper_id, addr_board, strRelayConfig.ConvertIOFlagToString(flag_io), index);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {
                    return (int)GErrorCodes.CParamNotFound;
                }
                // The port is read from the COM element four levels up: Relay, then Inputs or
                // Outputs, then Board, then Boards, then COM.
                strConfig._iCommPort = Convert.ToInt32(node.ParentNode.ParentNode.ParentNode.ParentNode.Attributes["Port"].Value);
                strConfig._iBoardAddr = addr_board;
                strConfig._btIndex = index;
                strConfig._btIOFlag = flag_io;
                strConfig._strDescribe = node.Attributes["Describe"].Value;
                strConfig._bStatusReverse = Convert.ToBoolean(node.Attributes["IsStatusReverse"].Value);
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }

        /// <summary>
        /// 将继电器配置信息保存在XML配置文件中
        /// </summary>
        /// <param name="strConfig">继电器配置结构</param>
        /// <returns>-11没找到文件此文件不存在需要新建，-22没找到该配置，-100异常，0无问题</returns>
        public static int SaveRelayConfig(strRelayConfig strConfig)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(strDocument);
                if (null == xmlDoc)
                {
                    //没找到文件此文件不存在
                    return (int)GErrorCodes.ECommConfigFileNotFound;
                }
                // The relay is identified by port, board address, flag and index from strConfig;
                // an existing element is updated and a missing one is added.
                string str = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}/Relay[@Index=\"{3}\"]",
                    strConfig._iCommPort, strConfig._iBoardAddr, strRelayConfig.ConvertIOFlagToString(strConfig._btIOFlag), strConfig._btIndex);
                System.Xml.XmlElement node = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(str);
                if (null == node)
                {//add new node contains relay parameter
                    string s = string.Format("COMS/COM[@Port=\"{0}\"]/Boards/Board[@Addr=\"{1}\"]/{2}", strConfig._iCommPort, strConfig._iBoardAddr, strRelayConfig.ConvertIOFlagToString(strConfig._btIOFlag));
                    // The board's Inputs or Outputs element must already exist, so the board must
                    // have been saved first. For boards made by SaveBoardConfig the flag must also
                    // be 0 or 1; otherwise the result is CParamNotFound and nothing is written.
                    System.Xml.XmlElement n = (System.Xml.XmlElement)xmlDoc.SelectSingleNode(s);
                    if (null == n)
                    {
                        return (int)GErrorCodes.CParamNotFound;
                    }
                    System.Xml.XmlElement newNode = xmlDoc.CreateElement("Relay");
                    newNode.SetAttribute("Index", strConfig._btIndex.ToString());
                    newNode.SetAttribute("Describe", strConfig._strDescribe);
                    newNode.SetAttribute("IsStatusReverse", strConfig._bStatusReverse.ToString());
                    n.AppendChild(newNode);
                    xmlDoc.Save(strDocument);
                    return (int)GErrorCodes.CNoError;
                }
                // On update only Describe and IsStatusReverse change; Index stays as the element's
                // identity.
                node.SetAttribute("Describe", strConfig._strDescribe);
                node.SetAttribute("IsStatusReverse", strConfig._bStatusReverse.ToString());
                xmlDoc.Save(strDocument);
                return (int)GErrorCodes.CNoError;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                return (int)GErrorCodes.CXMLReadingError;
            }
        }
    }
}
