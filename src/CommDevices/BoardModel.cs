/*
 * Holds one board's port, address and version, its input and output relay lists and an enable
 * flag. Either constructor records the board through CommConfig.SaveBoardConfig and then builds
 * one RelayModel per relay, with type 0 for input relays, type 1 for output relays and each
 * relay's zero-based index. The first constructor takes the relay counts from its caller, capped
 * at ConfigBaseData.MAX_RELAY_NUM. The second saves zero counts and then takes the counts from
 * CommConfig.ReadBoardConfigByUpperPort. GetRelay finds a relay by direction and index, and
 * Dispose releases every relay and empties both lists.
 */
using System;
using System.ComponentModel;
namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// 笼控板数据模型
    /// </summary>
    public class BoardModel : IDisposable
    {
        int m_CommPort;
        int m_Addr;
        int m_VerID;
        /// <summary>
        /// The count is the loop bound for building, disposing and looking up input relays, so it
        /// must match the array length whenever the array is not null; the output count below has
        /// the same role.
        /// </summary>
        int m_iRelayArrayNumInput;//输入继电器数量
        RelayModel[] m_RelayArrayInput;//输入继电器列表
        int m_iRelayArrayNumOutput;//输出继电器数量
        RelayModel[] m_RelayArrayOutput;//输出继电器列表

        bool bEnabled;//是否使能,处于使能状态时才对外通讯

        public int _CommPort { get { return m_CommPort; } private set { m_CommPort = value; } }
        public int _Addr { get { return m_Addr; } private set { m_Addr = value; } }
        public int _VerID { get { return m_VerID; } protected set { m_VerID = value; } }
        public int _iRelayArrayNumInput
        {
            get { return m_iRelayArrayNumInput; }
            private set { m_iRelayArrayNumInput = value; }
        }
        public RelayModel[] _RelayArrayInput
        {
            get { return m_RelayArrayInput; }
            private set { m_RelayArrayInput = value; }
        }

        public int _iRelayArrayNumOutput
        {
            get { return m_iRelayArrayNumOutput; }
            private set { m_iRelayArrayNumOutput = value; }
        }
        public RelayModel[] _RelayArrayOutput
        {
            get { return m_RelayArrayOutput; }
            private set { m_RelayArrayOutput = value; }
        }

        /// <summary>
        /// DefaultValue only describes a default to designers and serializers and does not assign
        /// the field, so both constructors set bEnable to true themselves.
        /// </summary>
        [DefaultValue(true)]
        public bool bEnable
        {
            get { return bEnabled; }
            set { bEnabled = value; }
        }

        public override string ToString()
        {
            // Returns the label followed by the board address, so a board at address 5 ends in 5.
            return string.Format("板子{0}", _Addr);
        }

       /****************************************************
        *功  能：构造函数
        *参  数：comm_port 通讯端口 addr 板子地址
        *         num_relay_input  输入继电器数量
        *         num_relay_ouput  输出继电器数量
        *         id_ver 版本号
        *返回值：无
        ***************************************************/
        public BoardModel(int comm_port, int addr, int num_relay_input, int num_relay_output, int id_ver)
        {
            _CommPort = comm_port;
            _Addr = addr;
            _VerID = id_ver;
            // A request above the limit is cut down to it; if MAX_RELAY_NUM were 16, a request for
            // 20 input relays would give 16. The capped count, not the request, is what gets saved
            // and built.
            _iRelayArrayNumInput = (num_relay_input > ConfigBaseData.MAX_RELAY_NUM) ? ConfigBaseData.MAX_RELAY_NUM : num_relay_input;
            _RelayArrayInput = null;
            _iRelayArrayNumOutput = (num_relay_output > ConfigBaseData.MAX_RELAY_NUM) ? ConfigBaseData.MAX_RELAY_NUM : num_relay_output; 
            _RelayArrayOutput = null;

            strBoardConfig str = new strBoardConfig(comm_port, addr, _iRelayArrayNumInput, _iRelayArrayNumOutput, id_ver);
            CommConfig.SaveBoardConfig(str);

            //按照数量生一相应的继电器对象，并设置继电器对应的虚函数
            if (_iRelayArrayNumInput > 0)
            {
                // A zero or negative count skips this block and leaves the array null, so GetRelay
                // returns null for every index.
                _RelayArrayInput = new RelayModel[_iRelayArrayNumInput];
                // Each relay gets the board's port and address, its position as a byte and type 0
                // for input; the output relays below get type 1.
                for (int j = 0; j < _iRelayArrayNumInput; j++)
                    _RelayArrayInput[j] = new RelayModel(comm_port, addr, (byte)j, 0);
            }

            if (_iRelayArrayNumOutput > 0)
            {
                _RelayArrayOutput = new RelayModel[_iRelayArrayNumOutput];
                for (int j = 0; j < _iRelayArrayNumOutput; j++)
                    _RelayArrayOutput[j] = new RelayModel(comm_port, addr, (byte)j, 1);
            }

            bEnable = true;
        }

        /**********************************************
         *功  能：重载构造函数，本地模式
         *参  数：comm_port 通讯端口
         *        addr 板子地址
         *        id_ver 板子版本号
         *返回值：无
         *********************************************/
        public BoardModel(int comm_port, int addr,int id_ver)
        {
            _CommPort = comm_port;
            _Addr = addr;
            _VerID = id_ver;
            _iRelayArrayNumInput = 0;
            _RelayArrayInput = null;
            _iRelayArrayNumOutput = 0;
            _RelayArrayOutput = null;

            // Zero counts are saved first, and the real counts come only from the read-back below.
            strBoardConfig str = new strBoardConfig(comm_port, addr, 0, 0,id_ver);
            CommConfig.SaveBoardConfig(str);


            // A return of 0 means the read succeeded; any other result leaves both counts at zero
            // and both lists null. Counts read here are used as stored, without the MAX_RELAY_NUM
            // cap.
            if (0 == CommConfig.ReadBoardConfigByUpperPort(comm_port, addr, ref str))
            {
                //获取输入继电器数量
                _iRelayArrayNumInput = str._iDevNumIn;
                if (_iRelayArrayNumInput > 0)
                {
                    _RelayArrayInput = new RelayModel[_iRelayArrayNumInput];
                    for (int j = 0; j < _iRelayArrayNumInput; j++)
                        _RelayArrayInput[j] = new RelayModel(comm_port, addr, (byte)j, 0);
                }

                _iRelayArrayNumOutput = str._iDevNumOut;
                if (_iRelayArrayNumOutput > 0)
                {
                    _RelayArrayOutput = new RelayModel[_iRelayArrayNumOutput];
                    for (int j = 0; j < _iRelayArrayNumOutput; j++)
                        _RelayArrayOutput[j] = new RelayModel(comm_port, addr, (byte)j, 1);
                }
            }
            bEnable = true;
        }

        /******************************************
         *功  能：析构函数
       *参  数：
       *返回值：
        ******************************************/
        public void Dispose()
        {
            //清除所有继电器设备
            for (int j = 0; j < _iRelayArrayNumInput; j++)
                _RelayArrayInput[j].Dispose();
            _RelayArrayInput = null;
            // Resetting the count after dropping the array means a later Dispose or GetRelay sees
            // an empty list instead of indexing a null array.
            _iRelayArrayNumInput = 0;
            for (int j = 0; j < _iRelayArrayNumOutput; j++)
                _RelayArrayOutput[j].Dispose();
            _RelayArrayOutput = null;
            _iRelayArrayNumOutput = 0;
        }

        /*****************************************************
         *功  能：查找单个继电器设备
         *参  数：
         *返回值：继电器对象指针
         *******************************************************/
        public RelayModel GetRelay(byte flag_io, byte index)
        {
            // flag_io 0 selects inputs and 1 selects outputs, and any other value returns null. An
            // index at or past the count also returns null, such as index 3 on a board with 3
            // input relays.
            if (0 == flag_io)//查找输入模块
            {
                if (_RelayArrayInput != null && index >= 0 && index < _iRelayArrayNumInput)
                    return _RelayArrayInput[index];
                else
                    return null;
            }
            else if (1 == flag_io)//查找输出模块
            {
                if (_RelayArrayOutput != null && index >= 0 && index < _iRelayArrayNumOutput)
                    return _RelayArrayOutput[index];
                else
                    return null;
            }
            else
                return null;
        }
    }
}
