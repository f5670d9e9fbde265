/*
 * Implements version 0 of the board protocol over a 9600-baud serial port with 8-byte frames in
 * each direction. It queries a board's inputs and decodes the replies into the input relays'
 * status, and it has no control command. Each constructor runs after the base has loaded the
 * configuration and boards; it creates the port object, attaches the polling worker and opens the
 * port at once when auto-open is set. OpenCOM starts the base polling loop whenever the port ends
 * up open, and CloseCOM cancels the loop before closing the port.
 */
using BIMS_HardwareDevice.CommDevices;
using System.ComponentModel;
using System;
using System.IO.Ports;
using System.Linq;

namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// 开关量板 第0版 通讯协议实现
    /// </summary>
    public class UpperCommVer0 : UpperCommModel
    {
        /// <summary>
        /// 解析接收到的错误信息
        /// </summary>
        private long[] mAnalyzeData = null;

        /// <summary>
        /// Both frame sizes are 8, matching the query built below and the reply that the parser
        /// checks.
        /// </summary>
        public UpperCommVer0(int id) : base(id, 8, 8)
        {
            // The port object is created even if the named port is absent, so a later OpenCOM can
            // still succeed.
            InitCOM();
            mBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };
            mBackgroundWorker.DoWork += new DoWorkEventHandler(mBackgroundWorker_DoWork);
            // This buffer is allocated before the port may be opened, so a reply that arrives at
            // once finds it. Parsing relies on it holding at least 8 entries.
            mAnalyzeData = new long[32];
            // This runs last, once the worker and the analysis buffer exist, because opening the
            // port starts the worker.
            if (IsAutoOpenCOM)
            {
                OpenCOM();
            }
        }

        public UpperCommVer0(strUpperConfig config) : base(config, 8, 8)
        {
            InitCOM();
            mBackgroundWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };
            mBackgroundWorker.DoWork += new DoWorkEventHandler(mBackgroundWorker_DoWork);
            mAnalyzeData = new long[32];
            if (IsAutoOpenCOM)
            {
                OpenCOM();
            }
        }

        #region Property
        public override int CommPort
        {
            get
            {
                return base.CommPort;
            }

            set
            {
                base.CommPort = value;
            }
        }
        public override bool IsOpen
        {
            get
            {
                return base.IsOpen;
            }
        }
        #endregion

        #region Override Methods
        /// <summary>
        /// Only the analysis buffer is released here; the port and the worker are already handled
        /// by CloseCOM within Dispose.
        /// </summary>
        protected override void on_dispose()
        {
            mAnalyzeData = null;
        }

        /// <summary>
        /// COM初始化
        /// </summary>
        protected override void init_com_param()
        {
            mMSComm.BaudRate = 9600;
            // The name comes from the configured number; for example, port 3 gives COM3.
            mMSComm.PortName = string.Format("COM{0}", m_iCommPort);
            mMSComm.WriteBufferSize = 8;
            mMSComm.ReadBufferSize = 8;
        }

        /// <summary>
        /// 初始化COM口
        /// </summary>
        /// <returns></returns>
        public override bool InitCOM()
        {
            lock (mLockObj)
            {
                // An existing port object is reused, so a second call has no further effect and
                // does not reread the port number.
                if (null != mMSComm)
                {
                    return true;
                }


                try
                {
                    //创建组件
                    mMSComm = new System.IO.Ports.SerialPort();
                    init_com_param();
                    // The receive handler is attached even when the port does not exist yet, so a
                    // port plugged in later and opened through OpenCOM still parses its replies.
                    mMSComm.DataReceived += new SerialDataReceivedEventHandler(mMSComm_OnComm);
                    string[] port_Names = System.IO.Ports.SerialPort.GetPortNames();
                    // Whether the name is among the system's port names decides the result, but
                    // the port object is kept either way.
                    if (port_Names.Length > 0 && port_Names.Contains(mMSComm.PortName))
                    {
                        return true;
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceError(mMSComm.PortName + "不存在");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                    return false;
                }
            }
        }

        public override bool OpenCOM()
        {
            lock (mLockObj)
            {
                if (null == mMSComm)
                {
                    System.Diagnostics.Trace.TraceError("打开串口失败：{0}", "未创建MSComm组件!");
                    return false;
                }

                try
                {
                    // An already open port is closed first, so calling OpenCOM again reopens it.
                    if (mMSComm.IsOpen)
                    {
                        mMSComm.Close();
                    }

                    string[] port_Names = System.IO.Ports.SerialPort.GetPortNames();
                    if (port_Names.Length > 0 && port_Names.Contains(mMSComm.PortName))
                    {
                        mMSComm.Open();
                        return true;
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceError(mMSComm.PortName + "不存在,打开串口失败");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                    return false;
                }
                finally
                {
                    // This runs on every exit path. The worker starts only if the port is open
                    // afterward, and a still-running worker that was not cancelled is left alone
                    // because IsBusy is true.
                    if (mMSComm.IsOpen)
                    {
                        renew_worker();
                        if (mBackgroundWorker != null)
                        {
                            if (!mBackgroundWorker.IsBusy)
                            {
                                mBackgroundWorker.RunWorkerAsync();
                            }
                        }
                    }

                }
            }
        }

        public override void CloseCOM()
        {
            lock (mLockObj)
            {
                if (null == mMSComm)
                {
                    System.Diagnostics.Trace.TraceError("关闭串口失败：{0}", "未创建MSComm组件!");
                    return;
                }

                // CancelAsync only requests a stop, which the loop sees within about 10 ms or
                // after its current pass. A pass that is blocked on this lock finds the port
                // closed when it resumes, and it exits through its catch.
                if (mBackgroundWorker.IsBusy)
                {
                    mBackgroundWorker.CancelAsync();
                }
                try
                {
                    if (mMSComm.IsOpen)
                    {
                        mMSComm.Close();
                    }
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                    return;
                }
            }
        }

        /// <summary>
        ///  解析继电器板通讯返回数据
        /// </summary>
        /// <param name="data_receive">接收养数据</param>
        protected override void parse_data_receive(byte[] data_receive, int size_data)
        {
            //=0则接收数据无误
            long flag = 0;
            int index;


            // Copies the 8 reply bytes into the analysis buffer and adds them all into flag.
            for (index = 0; index < 8; index++)
            {
                this.mAnalyzeData[index] = data_receive[index];
                flag += this.mAnalyzeData[index];
            }

            // Removing byte 7 leaves flag as the sum of bytes 0 to 6. The frame is accepted when
            // that sum modulo 256 equals byte 7 and byte 0 is 34 (0x22). Example: 22 01 00 00 05
            // 00 00 28 gives 0x22 + 0x01 + 0x05 = 40 = 0x28 over bytes 0-6, so it passes.
            flag -= this.mAnalyzeData[7];

            //解析数据有效
            if (flag % 256 == mAnalyzeData[7] && mAnalyzeData[0] == 34)
            {
                // Byte 1 selects the board. An address not in mBoardDic throws
                // KeyNotFoundException, which the receive handler traces.
                int addr_board = data_receive[1];

                for (index = 0; index < mBoardDic[addr_board]._iRelayArrayNumInput; index++)
                {
                    // Byte 4 carries one input per bit, least significant bit first; with 0x05,
                    // inputs 0 and 2 read 1 and input 1 reads 0.
                    byte bInput = Bit((byte)mAnalyzeData[4], index);

                    if (bInput == 0)
                    {
                        // Each assignment raises the relay's change event on this receive thread
                        // while mLockObj is held, so the polling loop's next write waits until the
                        // handlers return.
                        mBoardDic[addr_board]._RelayArrayInput[index]._btStatus = 0;
                    }
                    else if (bInput == 1)
                    {
                        mBoardDic[addr_board]._RelayArrayInput[index]._btStatus = 1;
                    }
                    else
                    {
                        mBoardDic[addr_board]._RelayArrayInput[index]._btStatus = byte.MaxValue;
                    }
                }

            }
        }

        /// <summary>
        /// 输入端巡检命令
        /// </summary>
        /// <param name="data_command">命令缓冲区</param>
        /// <param name="addr_board">板地址</param>
        /// <param name="index_relay">继电器地址,无用</param>
        protected override void set_command_query([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] data_command, int addr_board, byte index_relay)
        {
            //开关量采集板连接至和利时PLC模板采用的协议
            //第1版开关量采集板实现巡检命令
            data_command[0] = 0x55;
            // Only the low byte of the address fits in the frame; 257 is sent as 1.
            data_command[1] = (byte)(addr_board % 0x100);
            data_command[2] = 0x10;
            data_command[3] = 0x00;
            data_command[4] = 0x00;
            data_command[5] = 0x00;
            data_command[6] = 0x00;
            data_command[7] = 0x00;

            int sum = 0;
            for (int i = 0; i < 7; ++i)
            {
                sum += data_command[i]; //计算校验和 
            }
            // The last byte is the sum of bytes 0 to 6 modulo 256. Example: address 1 gives 0x55 +
            // 0x01 + 0x10 = 0x66, so the frame is 55 01 10 00 00 00 00 66.
            data_command[7] = (byte)(sum % 0x100);

        }

        /// <summary>
        /// 继电器板控制命令
        /// </summary>
        /// <param name="data_command">命令缓冲区</param>
        /// <param name="addr_board">板地址</param>
        /// <param name="index_relay">继电器地址</param>
        /// <param name="status_relay">继电器控制状态</param>
        protected override void set_command_control([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] data_command,
                                    int addr_board,
                                    byte index_relay, byte status_relay)
        {
            //此继电器板仅用于监测,无控制功能
            //开关量采集板连接至和利时PLC模板采用的协议

        }

        protected override void mBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            base.mBackgroundWorker_DoWork(sender, e);
        }
        #endregion
    }
}
