/*
 * Drives a serial-port relay board and input board. The constructors create and configure the
 * SerialPort through InitCOM, set up a cancellable BackgroundWorker and, when IsAutoOpenCOM is
 * set, open the port. OpenCOM starts that worker once the port is open, and CloseCOM cancels the
 * worker before closing the port. parse_data_receive decodes 6-byte reply frames into the status
 * of the input and output relays of board 0 only. set_command_query and set_command_control fill
 * outgoing frames with header 0x3A and a CR LF tail. Port creation, opening and closing all take
 * mLockObj, so these calls do not overlap.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;

namespace BIMS_HardwareDevice.CommDevices
{
    /// <summary>
    /// 上位机通信设备- 版本1
    /// NF8825 8路继电器模块+NF180B 8路输入板
    /// </summary>
    public class UpperCommVer1 : UpperCommModel
    {
        /// <summary>
        /// InitCOM must run before OpenCOM, because OpenCOM logs an error and returns false while
        /// mMSComm is null. The worker must also exist before OpenCOM, because OpenCOM's finally
        /// block starts it.
        /// </summary>
        public UpperCommVer1(int id) : base(id, 24, 8)
        {
            InitCOM();
            mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            mBackgroundWorker.WorkerSupportsCancellation = true;
            mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;

            if (IsAutoOpenCOM) { OpenCOM(); }
        }

        /// <summary>
        /// Follows the same order as the id constructor: create the port, then the worker, then
        /// open the port if IsAutoOpenCOM is set.
        /// </summary>
        public UpperCommVer1(strUpperConfig config) : base(config, 24, 8)
        {
            InitCOM();
            mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            mBackgroundWorker.WorkerSupportsCancellation = true;
            mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;

            if (IsAutoOpenCOM) { OpenCOM(); }
        }

        /// <summary>
        /// 串口号
        /// </summary>
        public override int CommPort
        {
            get { return base.CommPort; }
            set { base.CommPort = value; }
        }

        public override bool IsOpen
        {
            get { return base.IsOpen; }
        }

        protected override void on_dispose()
        {
            base.on_dispose();
        }

        /// <summary>
        /// Called by InitCOM right after the SerialPort is created, so the settings apply before
        /// any Open. A port number of 3 gives the port name "COM3". The 8-byte read and write
        /// buffers match the longest frame this class builds.
        /// </summary>
        protected override void init_com_param()
        {
            mMSComm.BaudRate = 9600;
            mMSComm.PortName = String.Format("COM{0}", m_iCommPort);
            mMSComm.WriteBufferSize = 8;
            mMSComm.ReadBufferSize = 8;
        }

        /// <summary>
        /// 初始化串口
        /// </summary>
        /// <returns></returns>
        public override bool InitCOM()
        {
            // A second call returns true without creating a new port. This keeps mMSComm_OnComm
            // from being subscribed to DataReceived twice. If construction fails, the error is
            // logged, false is returned and mMSComm stays null.
            lock (mLockObj)
            {
                if (null != mMSComm)
                {
                    return true;
                }
                try
                {
                    mMSComm = new SerialPort();
                    this.init_com_param();
                    mMSComm.DataReceived += mMSComm_OnComm;
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns>
        public override bool OpenCOM()
        {
            // A port that is already open is closed and opened again, which resets it. The finally
            // block runs on every return path, including after a failed Open. It starts the worker
            // only when the port ended up open and the worker is not already busy.
            lock (mLockObj)
            {
                if (null == mMSComm)
                {
                    Trace.TraceError("打开串口失败：{0}", "未创建MSComm组件!");
                    return false;
                }
                try
                {
                    if (mMSComm.IsOpen)
                    {
                        mMSComm.Close();
                    }
                    mMSComm.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    return false;
                }
                finally
                {
                    //打开串口监听线程
                    if (mMSComm.IsOpen)
                    {
                        renew_worker();
                        if (mBackgroundWorker != null && !mBackgroundWorker.IsBusy)
                        {
                            mBackgroundWorker.RunWorkerAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public override void CloseCOM()
        {
            // CancelAsync only raises CancellationPending, so the worker stops once its loop sees
            // the flag. The port is closed after the request. An exception from Close is logged
            // and not rethrown, so callers cannot tell from this method whether the close failed.
            lock (mLockObj)
            {
                if (null == mMSComm)
                {
                    Trace.TraceError("关闭串口失败：{0}", "未创建MSComm组件!");
                    return;
                }
                //关闭监听线程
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
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 解析串口接收的数据
        /// </summary>
        /// <param name="data_receive"></param>
        /// <param name="size_data"></param>
        protected override void parse_data_receive(byte[] data_receive, int size_data)
        {
            // The header byte selects the decoder. 0xA5 marks input-board frames, which may come
            // back to back in 6-byte groups. 0xA3 marks output-board frames. Any other first byte
            // is ignored. In every case a status byte maps 0x00 to 0, 0xFF to 1, and any other
            // value to 0xFF.
            int iRelayIndex = 0;
            if (0xA5==data_receive[0]) //输入模块8路驱动，主动查询继电器输入状态返回数据帧
            {
                // Each 6-byte group is decoded on its own. With size_data 18, groups start at
                // offsets 0, 6 and 12. A trailing partial group is dropped by the integer
                // division. A group whose header or CR LF does not match is skipped silently.
                for (int i=0; i < size_data/6;i++ )
                {
                    if (0xA5 == data_receive[0+i*6])
                    {
                        if (0x0D == data_receive[4+i*6] && 0x0A == data_receive[5+i*6])
                        {
                            // Byte 2 holds the relay number counted from 1. Number n updates array
                            // slot n-1.
                            iRelayIndex = data_receive[2 + i * 6];

                            // Accepts 1 up to _iRelayArrayNumInput. For 8 inputs, 0 and 9 are
                            // rejected and the status array is left unchanged.
                            if (iRelayIndex > 0 && iRelayIndex < (mBoardDic[0]._iRelayArrayNumInput + 1))
                            {
                                if (0x00 == data_receive[3 + i * 6])
                                {
                                    mBoardDic[0]._RelayArrayInput[iRelayIndex - 1]._btStatus = 0;
                                }else if (0xFF == data_receive[3+i*6])
                                {
                                    mBoardDic[0]._RelayArrayInput[iRelayIndex - 1]._btStatus = 1;
                                }else
                                {
                                    mBoardDic[0]._RelayArrayInput[iRelayIndex - 1]._btStatus = 0xFF;
                                }
                            }
                        }
                    }
                }
            }
            else if (0xA3 == data_receive[0]) //继电器输出8路驱动，主动查询继电器输出状态返回数据帧   继电器输出8路驱动，主动控制继电器输出状态返回数据帧
            {
                // When CR LF sits at bytes 4..5, this is a 6-byte single-relay reply. When it sits
                // at 6..7 instead, it is the control reply that carries several output states.
                if (0x0D == data_receive[4] && 0x0A == data_receive[5])
                {
                    iRelayIndex = data_receive[2];

                    // Uses the same 1-based range check as the input frames, but against the
                    // output relay count.
                    if (iRelayIndex > 0 && iRelayIndex < (mBoardDic[0]._iRelayArrayNumOutput + 1))
                    {
                        if (0x00 == data_receive[3])
                        {
                            mBoardDic[0]._RelayArrayOutput[iRelayIndex - 1]._btStatus = 0;
                        }
                        else if (0xFF == data_receive[3])
                        {
                            mBoardDic[0]._RelayArrayOutput[iRelayIndex - 1]._btStatus = 1;
                        }
                        else
                        {
                            mBoardDic[0]._RelayArrayOutput[iRelayIndex - 1]._btStatus = 0xFF;
                        }
                    }
                }else if (0x0D==data_receive[6] && 0x0A == data_receive[7] ) //继电器输出控制返回数据帧
                {
                    // Output states begin at byte 2, one byte per relay, and end before the CR LF
                    // at byte 6, so this frame carries the states of the first four outputs.
                    int nFrameBase = 2;
                    // With 8 outputs the i + 2 < 6 bound stops at i = 3, so outputs 5 to 8 keep
                    // their previous status.
                    for (int i = 0; i < mBoardDic[0]._iRelayArrayNumOutput && i + nFrameBase < 6; i++)
                    {
                        byte btRelayStatus = data_receive[i+ nFrameBase];
                        if (0x00 == btRelayStatus)
                        {
                            mBoardDic[0]._RelayArrayOutput[i]._btStatus = 0;
                        }
                        else if (0xFF == btRelayStatus)
                        {
                            mBoardDic[0]._RelayArrayOutput[i]._btStatus = 1;
                        }
                        else
                        {
                            mBoardDic[0]._RelayArrayOutput[i]._btStatus = 0xFF;
                        }
                    }
                }
            }
            else //数据错误，没有帧头
            {
            }
        }

        /// <summary>
        /// Builds the 6-byte query 3A 99 board relay 0D 0A. The board address is reduced modulo 16,
        /// so address 18 is sent as 2. The caller's buffer needs at least 6 bytes.
        /// </summary>
        protected override void set_command_query(byte[] data_command, int addr_board, byte index_relay)
        {
            data_command[0] = 0x3A;
            data_command[1] = 0x99;
            data_command[2] = (byte)(addr_board % 0x10); //板卡序号
            data_command[3] = index_relay; //继电器序号
            data_command[4] = 0x0D;
            data_command[5] = 0x0A;
        }

        /// <summary>
        /// Builds the 7-byte control frame 3A 88 board relay status 0D 0A, one byte longer than the
        /// query because of the status byte. The board address is reduced modulo 16, as in the
        /// query.
        /// </summary>
        protected override void set_command_control(byte[] data_command, int addr_board, byte index_relay, byte status_relay)
        {
            data_command[0] = 0x3A;
            data_command[1] = 0x88;
            data_command[2] = (byte)(addr_board % 0x10); //板卡序号
            data_command[3] = index_relay; //继电器序号
            data_command[4] = status_relay; //继电器状态 00关闭 FF打开
            data_command[5] = 0x0D;
            data_command[6] = 0x0A;
        }

        /// <summary>
        /// Delegates to the base worker loop, which this class uses unchanged.
        /// </summary>
        protected override void mBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            base.mBackgroundWorker_DoWork(sender, e);
        }
    }
}
