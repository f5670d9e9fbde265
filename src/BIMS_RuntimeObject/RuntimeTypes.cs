/*
 * Enums shared by the hardware layer: the kind of upper device, the IO board protocol version and
 * the config file return codes.
 */
namespace BIMS_RuntimeObject
{
    /// <summary>
    /// 上位机设备类型
    /// </summary>
    public enum DeviceType
    {
        USBSerial = 0,
        NetSerial = 1,
    }

    /// <summary>
    /// IO板版本，其值即UpperCommModel.CreateUpperComm所用的协议版本号
    /// </summary>
    public enum BoardVersion
    {
        KGU = 0,
        XZ = 1,
        LW_N7282 = 2,
        LW_N7244 = 3,
        LW_M7288 = 4,
        /// <summary>
        /// The tests import VerID 5 as UpperCommVer3 and VerID 2 as UpperCommVer2.
        /// </summary>
        KGW_CS_Mod0 = 5,
        KGW_CS_Mod1 = 6,
    }

    /// <summary>
    /// 配置文件读写返回码
    /// </summary>
    public enum GErrorCodes
    {
        CNoError = 0,
        ECommConfigFileNotFound = -11,
        CParamNotFound = -22,
        EXMLCanNotRemoveItem = -23,
        CXMLReadingError = -100,
    }
}
