/*
 * Holds one relay's identity (serial port, board address, input/output flag, index within the
 * board), its last reported status and its display settings, and keeps the stored relay
 * configuration in step with them. Each constructor either loads or saves the configuration entry
 * keyed by port, board, flag and index. The description and reverse-flag setters save that entry
 * again whenever the value actually changes. Status is written by the protocol parser on the
 * serial receive thread; each real change updates the timing properties and raises
 * hEventStatusChange, and Dispose detaches both events.
 */
using System;

namespace BIMS_HardwareDevice.CommDevices
{
    public class RelayModel : IDisposable
    {
        protected string m_strDescribe = "未启用";
        protected bool m_bStatusReverse = false;
        protected byte m_btStatus = byte.MaxValue;

        protected DateTime m_dtLastSignalTime = DateTime.MaxValue;
        protected TimeSpan m_dtStatusChangeIntervalTime = TimeSpan.MaxValue;
        protected DateTime m_dtStatusChangeTime = DateTime.MaxValue;

        /// <summary>
        /// 通讯端口
        /// </summary>

        [System.ComponentModel.DefaultValue(-1)]
        public int _CommPort { get; protected set; }
        /// <summary>
        /// 硬件板地址
        /// </summary>
        [System.ComponentModel.DefaultValue(-1)]
        public int _BoardAddr { get; protected set; }
        /// <summary>
        /// 硬件板内继电器索引
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        public byte _btIndex { get; protected set; }
        /// <summary>
        /// 继电器类型
        /// (1:输入;2:输出)
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        public byte _btIOFlag { get; protected set; }
        /// <summary>
        /// 继电器状态是否反转
        /// (true:反转;false:不反转)
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool _bStatusReverse
        {
            get { return m_bStatusReverse; }
            set
            {
                // Only a real change saves, so assigning the current value writes nothing; this is
                // why the first constructor's assignment of false causes no save.
                if (m_bStatusReverse != value)
                {
                    m_bStatusReverse = value;
                    //触发保存
                    strRelayConfig strConfig = new strRelayConfig(_CommPort, _BoardAddr, _btIOFlag, _btIndex,
                        m_strDescribe, _bStatusReverse);
                    CommConfig.SaveRelayConfig(strConfig);
                }
            }
        }
        /// <summary>
        /// 继电器描述
        /// </summary>
        public string _strDescribe
        {
            get { return m_strDescribe; }
            set
            {
                // A changed description is stored and saved first and only then announced, so
                // handlers of hEventDescribeChange already read the new value.
                if (m_strDescribe != value)
                {
                    m_strDescribe = value;
                    strRelayConfig strConfig = new strRelayConfig(_CommPort, _BoardAddr, _btIOFlag, _btIndex,
                        m_strDescribe, _bStatusReverse);
                    CommConfig.SaveRelayConfig(strConfig);
                    EventHandler handler = hEventDescribeChange;
                    if (null != handler)
                    {
                        handler(this, new EventArgs());
                    }
                }
            }
        }
        /// <summary>
        /// 继电器状态
        /// (0:关闭;1:打开;255:未知)
        /// </summary>
        public byte _btStatus
        {
            get { return m_btStatus; }
            set
            {
                // Repeated reports of the same status are ignored, so the timing properties and
                // the event move only on transitions.
                if (value != m_btStatus)
                {
                    m_btStatus = value;
                    // The interval runs from the previous transition. dtLastSignalTime starts at
                    // DateTime.MinValue, so the first change after construction gives an interval
                    // measured from that minimum date.
                    dtStatusChangeIntervalTime = DateTime.Now.Subtract(dtLastSignalTime);
                    dtLastSignalTime = DateTime.Now;
                    // Handlers run synchronously on the thread that assigns the status, here the
                    // serial receive thread. They are read once, so a Dispose on another thread
                    // between the check and the call cannot leave a null handler.
                    EventHandler handler = hEventStatusChange;
                    if (null != handler)
                    {
                        handler(this, new EventArgs());
                    }
                }
            }
        }
        /// <summary>
        /// 最后信号时间
        /// </summary>
        public DateTime dtLastSignalTime
        {
            get; private set;
        }
        /// <summary>
        /// 继电器状态变更时间间隔
        /// </summary>
        public TimeSpan dtStatusChangeIntervalTime
        {
            get; private set;
        }
        /// <summary>
        /// 继电器状态变更事件
        /// </summary>
        public EventHandler hEventStatusChange = null;
        /// <summary>
        /// 继电器描述变更事件
        /// </summary>
        public EventHandler hEventDescribeChange = null;

        /// <summary>
        /// A fresh snapshot is built on every read from the current fields, so changing the
        /// returned value affects neither this relay nor the stored configuration.
        /// </summary>
        public strRelayConfig strConfig
        {
            get
            {
                return new strRelayConfig(_CommPort, _BoardAddr, _btIOFlag, _btIndex,
                        m_strDescribe, _bStatusReverse);
            }
        }

        public RelayModel(int comm_port, int addr_board, byte index_in_board, byte flag_io)
        {
            _CommPort = comm_port;
            _BoardAddr = addr_board;
            _btIndex = index_in_board;
            _btIOFlag = flag_io;
            _bStatusReverse = false;

            strRelayConfig strConfig = new strRelayConfig(comm_port, addr_board, flag_io, index_in_board,
                m_strDescribe, _bStatusReverse);
            // A return of 0 means a stored entry exists, and its reverse flag and description
            // replace the defaults. They are written to the fields directly so nothing is saved
            // again; otherwise the defaults are saved as a new entry.
            if(0 == CommConfig.ReadRelayConfigByUpperPort(comm_port,addr_board, flag_io, index_in_board, ref strConfig))
            {
                m_bStatusReverse = strConfig._bStatusReverse;
                m_strDescribe = strConfig._strDescribe;
            }else
            {
                CommConfig.SaveRelayConfig(strConfig);
            }
        }

        public RelayModel(int comm_port, int addr_board, byte index_in_board, byte flag_io,
                            string describe, bool is_status_reverse)
        {
            _CommPort = comm_port;
            _BoardAddr = addr_board;
            _btIndex = index_in_board;
            _btIOFlag = flag_io;
            // The fields are set directly, so the values are written once by the save below rather
            // than once by each setter.
            m_bStatusReverse = is_status_reverse;
            m_strDescribe = describe;
            strRelayConfig strConfig = new strRelayConfig(comm_port, addr_board, flag_io, index_in_board,
                                            m_strDescribe, is_status_reverse);
            CommConfig.SaveRelayConfig(strConfig);
        }

        public RelayModel(strRelayConfig strConfig)
        {
            _CommPort = strConfig._iCommPort;
            _BoardAddr = strConfig._iBoardAddr;
            _btIndex = strConfig._btIndex;
            _btIOFlag = strConfig._btIOFlag;
            // Unlike the other fields, the description goes through its setter, which saves
            // whenever it differs from the initial default; the explicit save below then stores
            // the full configuration.
            _strDescribe = strConfig._strDescribe;
            m_bStatusReverse = strConfig._bStatusReverse;
            CommConfig.SaveRelayConfig(strConfig);
        }

        public void Dispose()
        {
            // After Dispose, status and description changes still update the fields and save, but
            // they notify no one.
            hEventStatusChange = null;
            hEventDescribeChange = null;
        }

        /// <summary>
        /// 获取继电器状态描述
        /// </summary>
        /// <returns>状态描述</returns>
        public string GetStatusDescribe()
        {
            // The raw status is mapped through the reverse flag. With reversal off, 0 reads 断开 and
            // 1 reads 闭合; with it on the two swap, and 255 or any other value reads 未知. Example:
            // status 1 with _bStatusReverse true gives 断开.
            if (m_btStatus == 255)
            {
                return "未知";
            }
            else if (m_btStatus == 0)
            {
                if (!_bStatusReverse)
                    return "断开";
                else
                    return "闭合";
            }
            else if (m_btStatus == 1)
            {
                if (!_bStatusReverse)
                    return "闭合";
                else
                    return "断开";
            }
            else
            {
                return "未知";
            }
        }

    }
}
