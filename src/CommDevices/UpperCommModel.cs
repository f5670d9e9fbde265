/*
 * Base for the serial link to one board controller: it owns the SerialPort, the dictionary of
 * boards keyed by address, the command and receive buffers and the background polling worker, and
 * it persists its own settings through CommConfig. The static factories pick a protocol subclass
 * from the version number. The constructors load or save the configuration, create boards from
 * stored board entries and size the buffers. At runtime the polling worker and SetRelayStatus send
 * commands built by the subclass, while the DataReceived handler reads fixed-size replies and
 * passes them to parse_data_receive. mLockObj serialises the shared port, buffers and board
 * dictionary across these threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BIMS_HardwareDevice.CommDevices;

namespace BIMS_HardwareDevice.CommDevices
{
    public abstract class UpperCommModel : IDisposable
    {
        #region Constructor
        /// <summary>
        /// 从默认配置文件创建下位机通讯组件，若默认配置文件未保存该配置，则创建默认的下位机通讯组件
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="id_ver">开关量板通讯协议版本</param>
        /// <returns></returns>
        public static UpperCommModel CreateUpperComm(int id, int id_ver)
        {

            //读取默认配置文件配置
            UpperCommModel ioComm = null;
            // Versions 2 to 4 share one protocol class and versions 5 and 6 share another. Any
            // other number falls through the switch and the method returns null, so callers must
            // check the result.
            switch (id_ver)
            {
                case 0:
                    ioComm = new UpperCommVer0(id);
                    break;
                case 1:
                    ioComm = new UpperCommVer1(id);
                    break;
                case 2:
                case 3:
                case 4:
                    ioComm = new UpperCommVer2(id);
                    break;
                case 5:
                case 6:
                    ioComm = new UpperCommVer3(id);
                    break;
            }
            return ioComm;
        }


        /// <summary>
        /// 从默认配置文件创建下位机通讯组件，若默认配置文件未保存该配置，则创建参数指定的下位机通讯组件
        /// </summary>
        /// <param name="config">配置参数</param>
        /// <returns></returns>
        public static UpperCommModel CreateUpperComm(strUpperConfig config)
        {
            UpperCommModel ioComm = null;
            // The mapping is the same as in the id-based factory but is taken from config._iVerID,
            // and an unlisted version again gives null.
            switch (config._iVerID)
            {
                case 0:
                    ioComm = new UpperCommVer0(config);
                    break;
                case 1:
                    ioComm = new UpperCommVer1(config);
                    break;
                case 2:
                case 3:
                case 4:
                    ioComm = new UpperCommVer2(config);
                    break;
                case 5:
                case 6:
                    ioComm = new UpperCommVer3(config);
                    break;
            }
            return ioComm;
        }
        #endregion

        /// <summary>
        /// unsigned char  
        /// BIT
        /// 从左向右第index位
        /// </summary>
        /// <param name="data0"></param>
        /// <param name="index">起始位置从0开始</param>
        /// <returns></returns>
        public static byte Bit(byte data0, int index)
        {
            // Extracts one bit by repeated halving, so index counts from the least significant
            // bit. Example: data0 = 5 (binary 101), index 2: j=0 gives 1 and leaves 2, j=1 gives 0
            // and leaves 1, j=2 gives 1, so the result is 1. An index outside 0 to 7 throws
            // IndexOutOfRangeException from the 8-entry array.
            int[] itemp = new int[8];

            int remaining = data0;

            for (int j = 0; j <= index; j++)
            {
                if (remaining % 2 == 1)
                {
                    itemp[j] = 1;
                }
                else
                {
                    itemp[j] = 0;
                }
                remaining = remaining / 2;
            }
            return (byte)itemp[index];
        }

        public static long IP_to_Int32(string ip)
        {
            char[] split = { '.' };
            string[] arrayIP = ip.Split(split);

            return (long.Parse(arrayIP[0]) << 24)
                   | (long.Parse(arrayIP[1]) << 16)
                   | (long.Parse(arrayIP[2]) << 8)
                   | long.Parse(arrayIP[3]);
        }

        public static string Int32_to_IP(long ipInt)
        {
            //字符串连接类实例化
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Reverses IP_to_Int32 by shifting each octet down and masking it to 0-255; 3232235786
            // gives back 192.168.1.10.
            sb.Append((ipInt >> 24) & 0xFF).Append(".");
            sb.Append((ipInt >> 16) & 0xFF).Append(".");
            sb.Append((ipInt >> 8) & 0xFF).Append(".");
            sb.Append(ipInt & 0xFF);

            return sb.ToString();
        }
        /// <summary>
        /// 板地址
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public BoardModel this[int index]
        {
            get
            {
                // Unknown addresses return null rather than throwing, and SetRelayStatus relies on
                // this to reject them.
                if (mBoardDic != null && mBoardDic.ContainsKey(index))
                {
                    return mBoardDic[index];
                }
                else
                {
                    return null;
                }
            }
            set
            {
            }
        }

        protected IOModuleParam tcpModelParam;
        protected int m_iType;

        /// <summary>
        /// 继电器通讯组件配置
        /// </summary>
        public strUpperConfig strConfig
        {
            get
            {
                // A new snapshot is built from the current fields on each read.
                return new strUpperConfig(ID, m_iCommPort, m_iType, ID_VER, m_iPollingInterval, TransMode, m_bAutoOpen, tcpModelParam);
            }
        }

        /// <summary>
        /// 规范ID,彻底替换IDName
        /// </summary>
        [DefaultValue(0)]
        public int ID { get; private set; }
        /// <summary>
        /// 继电器通讯的主板连接端口
        /// </summary>
        [DefaultValue(2)]
        public virtual int CommPort
        {
            get
            {
                return m_iCommPort;
            }
            set
            {
                // While the port is open, the assignment is ignored without any error, so the port
                // must be closed before it can be changed.
                if (!IsOpen)
                {
                    m_iCommPort = value;
                }
            }
        }

        /// <summary>
        /// 命令解释器版本ID
        /// </summary>
        [DefaultValue(0)]
        public int ID_VER { get; private set; }
        /// <summary>
        /// 数据传输方式
        /// </summary>
        [DefaultValue("f-dx")]
        public string TransMode { get; private set; }

        [DefaultValue(false)]
        public bool IsAutoOpenCOM
        {
            get
            {
                return m_bAutoOpen;
            }
            set
            {
                // Only a real change rewrites the configuration, and the whole entry is saved,
                // including the current port, type and TCP parameters.
                if (m_bAutoOpen != value)
                {
                    m_bAutoOpen = value;

                    //保存入配置文件
                    strUpperConfig strConfig = new strUpperConfig(ID, m_iCommPort, m_iType, ID_VER, m_iPollingInterval, TransMode, m_bAutoOpen, tcpModelParam);
                    CommConfig.SaveUpperConfig(strConfig);
                }
            }
        }
        /// <summary>
        /// 轮询端口
        /// </summary>
        [DefaultValue(100)]
        public int PollingInterval
        {
            get
            {
                return m_iPollingInterval;
            }
            set
            {
                // A changed interval also saves the full configuration. The polling loop reads
                // this property on every iteration, so a new value takes effect without a restart.
                if (m_iPollingInterval != value)
                {
                    m_iPollingInterval = value;

                    //保存入配置文件
                    strUpperConfig strConfig = new strUpperConfig(ID, m_iCommPort, m_iType, ID_VER, m_iPollingInterval, TransMode, m_bAutoOpen, tcpModelParam);
                    CommConfig.SaveUpperConfig(strConfig);
                }
            }
        }
        public virtual bool IsOpen
        {
            get
            {
                // Reports false until InitCOM has created the port object.
                if (null == mMSComm)
                {
                    return false;
                }
                else
                {
                    return mMSComm.IsOpen;
                }
            }
        }

        public int CommType
        {
            get
            {
                return m_iType;
            }
            set
            {
                m_iType = value;
            }
        }

        /// <summary>
        /// 板地址集合
        /// </summary>
        public Dictionary<int, BoardModel> BoardDic
        {
            get
            {
                return mBoardDic;
            }
        }

        public IOModuleParam TCPModelParam {
            get
            {
                return tcpModelParam;
            }
        }

        /// <summary>
        /// 继电器通讯的主板连接端口(默认2)
        /// </summary>
        protected int m_iCommPort = 2;

        /// <summary>
        /// 轮询端口(默认100ms)
        /// </summary>
        protected int m_iPollingInterval = 100;
        /// <summary>
        /// 自动重新连接串口(默认不自动打开串口)
        /// </summary>
        protected bool m_bAutoOpen = false;

        /// <summary>
        /// 板地址集合
        /// </summary>
        public Dictionary<int, BoardModel> mBoardDic = null;

        /// <summary>
        /// 通讯接口
        /// </summary>
        protected System.IO.Ports.SerialPort mMSComm = null;
        /// <summary>
        /// One worker runs the polling loop; renew_worker may replace it while a cancelled one is
        /// still finishing.
        /// </summary>
        protected BackgroundWorker mBackgroundWorker = null;
        /// <summary>
        /// Guards the port, both buffers and mBoardDic; the receive handler, the polling worker and
        /// the public calls all take it.
        /// </summary>
        protected readonly object mLockObj = new object();

        /// <summary>
        /// 发送命令缓冲区
        /// Default:8
        /// </summary>
        private int m_iBuffSize_command = 8;
        /// <summary>
        /// SetRelayStatus and the polling loop share this buffer, and each fills it under mLockObj
        /// before writing. Its length sets how many bytes each write sends.
        /// </summary>
        protected byte[] mDataBuff_Command = null;
        /// <summary>
        /// 接收命令缓冲区
        /// Default:8
        /// </summary>
        private int m_iBuffSize_receive = 8;
        /// <summary>
        /// Its length is also the exact reply size that the receive handler waits for.
        /// </summary>
        protected byte[] mDataBuff_Receive = null;

        public UpperCommModel(int id, int size_buff_input, int size_buff_output)
        {
            ID = id;
            //从默认配置文件读取配置
            strUpperConfig strConfig = new strUpperConfig();
            // A return of 0 means a stored entry for this id exists.
            if (0 == CommConfig.ReadUpperConfigByID(id, ref strConfig))
            {
                m_iCommPort = strConfig._iCommPort;
                m_iType = strConfig._Type;
                ID_VER = strConfig._iVerID;
                TransMode = strConfig._TransMode;
                this.tcpModelParam = strConfig.tcpModelParam;
                // These go through the property setters rather than the fields. A stored value
                // that differs from the defaults (100 ms, false) triggers a save right after
                // loading, so tcpModelParam is assigned first.
                PollingInterval = strConfig._PollingInterval;
                IsAutoOpenCOM = strConfig._IsAutoOpen;
            }
            else //未保存过该设备，创建默认配置输出文件
            {
                // The saved entry is the freshly constructed strUpperConfig, while the fields keep
                // their declared defaults such as port 2 and 100 ms.
                CommConfig.SaveUpperConfigByID(id, strConfig);
            }

            // Boards are looked up by m_iCommPort, so this must run after the port number is
            // loaded above.
            mBoardDic = new Dictionary<int, BoardModel>();
            //创建全部板
            ImportBoardsFormDefaultConfigFile();

            //数据接收类型
            m_iBuffSize_receive = size_buff_input;
            // The buffers are created last, but the subclass constructor body, which may open the
            // port, runs only after the base constructor has finished, so they already exist by
            // then.
            mDataBuff_Receive = new byte[m_iBuffSize_receive];

            //数据发送类型
            m_iBuffSize_command = size_buff_output;
            mDataBuff_Command = new byte[m_iBuffSize_command];
        }

        public UpperCommModel(strUpperConfig config, int size_buff_input, int size_buff_output)
        {
            //新建一个配置
            if (0 == CommConfig.SeekUpperByPort(config._iCommPort))
            {
                // The entry is saved only when SeekUpperByPort returns 0 for the port; the fields
                // below are taken from config either way.
                CommConfig.SaveUpperConfig(config);
            }

            ID = config.ID;
            m_iType = config._Type;
            m_iCommPort = config._iCommPort;
            ID_VER = config._iVerID;
            TransMode = config._TransMode;
            this.tcpModelParam = config.tcpModelParam;
            // These setters may save again when the values differ from the 100 ms and false
            // defaults, which is why tcpModelParam is assigned before them.
            PollingInterval = config._PollingInterval;
            IsAutoOpenCOM = config._IsAutoOpen;

            mBoardDic = new Dictionary<int, BoardModel>();
            //创建全部板
            ImportBoardsFormDefaultConfigFile();

            //数据接收类型
            m_iBuffSize_receive = size_buff_input;
            mDataBuff_Receive = new byte[m_iBuffSize_receive];

            //数据发送类型
            m_iBuffSize_command = size_buff_output;
            mDataBuff_Command = new byte[m_iBuffSize_command];
        }

        public void Dispose()
        {
            // The port is closed and the worker cancelled before the subclass releases its own
            // buffers in on_dispose.
            CloseCOM();
            on_dispose();
        }

        private void ImportBoardsFormDefaultConfigFile()
        {
            strBoardConfig strBnCfg = new strBoardConfig();
            // Each address from 0 up to MAX_BOARD_NUM - 1 that has a stored board entry for this
            // port gets a BoardModel. The entry read into strBnCfg serves only as a presence test.
            for (int i = 0; i < ConfigBaseData.MAX_BOARD_NUM; i++)
            {
                if (0 == CommConfig.ReadBoardConfigByUpperPort(m_iCommPort, i, ref strBnCfg))
                {
                    mBoardDic.Add(i, new BoardModel(m_iCommPort, i, ID_VER));
                }
            }
        }

        public override string ToString()
        {
            return string.Format("COM-{0}", m_iCommPort);
        }
        #region 设备初始化及管理

        public virtual bool InitCOM()
        {
            return false;
        }

        public virtual bool OpenCOM()
        {
            return false;
        }

        public virtual void CloseCOM()
        { }

        /// <summary>
        /// 添加板
        /// </summary>
        /// <param name="num_boards">添加的板块数量</param>
        /// <param name="addr_start">添加的距离起始板</param>
        /// <returns>实际添加数量</returns>
        public int AddBoards(int num_boards, int addr_start)
        {
            int num_add = 0;
            // The lock is held so the polling thread's copy_boards never takes its snapshot while
            // a board is being added.
            lock (mLockObj)
            {
                int i_add = addr_start;
                // Walks addresses upward from addr_start, skipping taken ones, until enough boards
                // are added, the address reaches MAX_BOARD_NUM or the dictionary is full. Example:
                // num_boards 2 and addr_start 3 with board 4 already present adds boards 3 and 5
                // and returns 2.
                while (num_add < num_boards)
                {
                    if (i_add >= ConfigBaseData.MAX_BOARD_NUM)
                    {
                        break;
                    }
                    if (mBoardDic.Count >= ConfigBaseData.MAX_BOARD_NUM)
                    {
                        break;
                    }
                    if (!mBoardDic.ContainsKey(i_add))
                    {
                        mBoardDic.Add(i_add, new BoardModel(m_iCommPort, i_add, ID_VER));
                        num_add++;
                    }
                    i_add++;
                }
            }
            return num_add;
        }

        public int AddBoards(int num_boards, int addr_start, int num_relay_in, int num_relay_out)
        {
            int num_add = 0;
            lock (mLockObj)
            {
                int i_add = addr_start;
                while (num_add < num_boards)
                {
                    if (i_add >= ConfigBaseData.MAX_BOARD_NUM)
                    {
                        break;
                    }
                    if (mBoardDic.Count >= ConfigBaseData.MAX_BOARD_NUM)
                    {
                        break;
                    }
                    if (!mBoardDic.ContainsKey(i_add))
                    {
                        // Uses the same walk as the other overload, but each new board is created
                        // with the given input and output relay counts.
                        mBoardDic.Add(i_add, new BoardModel(m_iCommPort, i_add, num_relay_in, num_relay_out,ID_VER));
                        num_add++;
                    }
                    i_add++;
                }
            }
            return num_add;
        }

        /// <summary>
        /// 继电器设置关状态 
        /// </summary>
        /// <param name="addr_board">板地址</param>
        /// <param name="flag_io">继电器类型</param>
        /// <param name="index_relay">继电器索引</param>
        /// <param name="status_relay">继电器状态</param>
        /// <returns></returns>
        public bool SetRelayStatus(int addr_board, byte flag_io, byte index_relay, byte status_relay)
        {
            // Unknown boards, unknown relays and a closed port are refused before the shared
            // command buffer is touched.
            if (null == this[addr_board] || null == this[addr_board].GetRelay(flag_io, index_relay) || !IsOpen)
            {
                return false;
            }
            try
            {
                // Building and writing under one lock keeps the polling loop from overwriting the
                // buffer between the two steps.
                lock (mLockObj)
                {
                    set_command_control(mDataBuff_Command, addr_board, index_relay, status_relay);
                    write_command();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any write failure, such as the port closing meanwhile, is traced and reported as
                // false.
                System.Diagnostics.Trace.TraceError(ex.ToString());
                return false;
            }
        }
        #endregion

        #region Virtual Method
        /// <summary>
        /// 子类须重写释放方法
        /// </summary>
        protected virtual void on_dispose()
        {
        }
        /// <summary>
        /// COM初始化操作
        /// 子类须重写
        /// </summary>
        protected virtual void init_com_param()
        {
        }
        /// <summary>
        /// 发送命令缓冲区，调用者持有mLockObj；网络版子类重写
        /// </summary>
        protected virtual void write_command()
        {
            mMSComm.Write(mDataBuff_Command, 0, mDataBuff_Command.Length);
        }
        /// <summary>
        /// OpenCOM在启动轮询线程前调用：CloseCOM已取消但尚未结束的线程换成新线程
        /// </summary>
        protected void renew_worker()
        {
            // RunWorkerAsync throws on a busy worker, so a worker that is still winding down after
            // CancelAsync is replaced. The old one ends by itself at its next cancellation check.
            if (null != mBackgroundWorker && mBackgroundWorker.IsBusy && mBackgroundWorker.CancellationPending)
            {
                mBackgroundWorker = new BackgroundWorker();
                mBackgroundWorker.WorkerSupportsCancellation = true;
                mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;
            }
        }
        /// <summary>
        /// 板地址集合在mLockObj下的副本，供轮询线程遍历，AddBoards可同时添加板
        /// </summary>
        protected List<KeyValuePair<int, BoardModel>> copy_boards()
        {
            lock (mLockObj)
            {
                // Enumerating a Dictionary while another thread adds to it throws, so the worker
                // iterates over this list instead.
                return new List<KeyValuePair<int, BoardModel>>(mBoardDic);
            }
        }
        protected void mMSComm_OnComm(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            System.IO.Ports.SerialPort mComm = sender as System.IO.Ports.SerialPort;
            try
            {
                lock (mLockObj)
                {
                    // A read happens only when exactly one full reply is waiting. Example: with
                    // the 8-byte buffer, an event that sees 5 bytes reads nothing, and the
                    // discards below drop those bytes.
                    if (mComm.BytesToRead == m_iBuffSize_receive)
                    {
                        // A frame whose first byte is not 0x22 is read and then dropped without
                        // being parsed.
                        mComm.Read(mDataBuff_Receive, 0, m_iBuffSize_receive);

                        //检验收到的报文帧头,
                        if (mDataBuff_Receive[0] == 0x22)
                        {
                            parse_data_receive(mDataBuff_Receive, m_iBuffSize_receive);
                        }
                    }
                    // Both port buffers are cleared after every event, whether or not a frame was
                    // parsed, so a partial or extra frame is not carried over into the next reply.
                    mMSComm.DiscardOutBuffer();
                    mMSComm.DiscardInBuffer();
                }
                return;
            }
            catch (Exception ex)
            {
                // Errors, including those thrown by the parser, are traced and the event ends; the
                // worker keeps polling.
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
            }
        }
        protected virtual void mBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DateTime dtLast = DateTime.MinValue;
            DateTime dtNow;

            // Loops until it is cancelled and checks every 10 ms. When TransMode is not exactly
            // "h-dx", it only waits for cancellation and never polls.
            while (true)
            {
                System.Threading.Thread.Sleep(10);
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                if (string.Equals(this.TransMode, "h-dx"))
                {
                    dtNow = System.DateTime.Now;
                    // dtLast starts at DateTime.MinValue, so the first pass runs at once. Later
                    // passes start at most once per PollingInterval, counted from the start of the
                    // previous pass. Example: a 100 ms interval with 5 enabled boards taking about
                    // 165 ms gives back-to-back passes.
                    if (dtNow.Subtract(dtLast).TotalMilliseconds < PollingInterval)
                    {
                        continue;
                    }

                    dtLast = dtNow;
                    try
                    {
                        // A snapshot is iterated, so boards added meanwhile are polled from the
                        // next pass on.
                        foreach (KeyValuePair<int, BoardModel> kv in copy_boards())
                        {
                            if (!kv.Value.bEnable)
                            {
                                continue;
                            }
                            lock (mLockObj)
                            {

                                //某一路板
                                set_command_query(mDataBuff_Command, kv.Value._Addr, 0);
                                // Stale input is discarded before each single-board query, so the
                                // handler's next full-size read starts fresh.
                                mMSComm.DiscardOutBuffer();
                                mMSComm.DiscardInBuffer();
                                mMSComm.Write(mDataBuff_Command, 0, mDataBuff_Command.Length);
                            }
                            // Sleeping outside the lock lets the receive handler take mLockObj and
                            // parse this board's reply before the next query.
                            System.Threading.Thread.Sleep(33);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError(ex.ToString());
                        // Any exception, such as the port closing, ends the loop and with it the
                        // worker. OpenCOM starts a new worker.
                        break;
                    }
                }
            }
        }
        #endregion

        #region Abstract Methods
        /// <summary>
        /// 解析串口接收数据
        /// </summary>
        /// <param name="data_receive">接收数据</param>
        protected abstract void parse_data_receive(byte[] data_receive, int size_data);

        /// <summary>
        /// 生成巡检命令
        /// 子类需重写
        /// </summary>
        /// <param name="data_command">命令缓冲区</param>
        /// <param name="addr_board">板地址</param>
        /// <param name="index_relay">继电器索引</param>
        protected abstract void set_command_query([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] data_command
            , int addr_board, byte index_relay);

        /// <summary>
        /// 生成开关量板继电器控制命令
        /// 子类需重写
        /// </summary>
        /// <param name="data_command">命令缓冲区</param>
        /// <param name="addr_board">板地址</param>
        /// <param name="index_relay">继电器索引</param>
        protected abstract void set_command_control([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] data_command
            , int addr_board, byte index_relay, byte status_relay);
        #endregion
    }
}
