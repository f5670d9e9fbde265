namespace BIMS_HardwareDevice.ModbusBase
{
    /// <summary>
    /// 信号类型
    /// </summary>
    public enum ModbusIoType
    {
        /// <summary>
        /// These numeric values are fixed explicitly, so reordering the members does not change
        /// what gets stored or compared.
        /// </summary>
        DI=0, //可以读取输入IO。
        DO=1, //可以读写输出IO。
        WO=2, //可以写保持寄存器。
        WI=3, //可以读写寄存器。
    }
}
