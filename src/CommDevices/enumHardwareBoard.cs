namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// 硬件板类型，其值用作GetRelay的flag_io
    /// </summary>
    public enum enumHardwareBoard
    {
        /// <summary>
        /// 单路继电器输入板
        /// </summary>
        SingleRelayBoard = 0,
    }
}
