/*
 * Polls a network digital-input collector over Modbus TCP. init_com_param derives the collector's
 * IP address from CommPort through Int32_to_IP. OpenCOM pings that address, connects a TcpClient,
 * wraps it in a ModbusMaster, sets isOpen and starts the BackgroundWorker. While TransMode is
 * "tcp", the worker reads the coils of each enabled board once every PollingInterval milliseconds.
 * On a read failure the worker zeroes all statuses, starts autoReConnectThread and exits. The
 * reconnect loop then calls CloseCOM and OpenCOM until a connection succeeds, and that OpenCOM
 * starts a fresh worker. The frame-building and parsing overrides do nothing, because ModbusMaster
 * does that work.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading.Tasks;
using BIMS_GlobalHelper.GHelper_NetBase;
using System.Threading;
using System.IO;
using BIMS_HardwareDevice.ModbusBase;
using System.Collections.Generic;

namespace BIMS_HardwareDevice.CommDevices
{
    #region UpperCommVer2
    /// <summary>
    /// 上位机通信设备- 版本2
    /// 网络版
    /// </summary>
    public class UpperCommVer2 : UpperCommModel
    {
        /// <summary>
        /// Replaced on every successful OpenCOM. Closed by InitCOM, CloseCOM and on_dispose.
        /// </summary>
        TcpClient client = null;
        /// <summary>
        /// Built over client on each open. All reads through it happen under mLockObj in the worker
        /// loop.
        /// </summary>
        ModbusMaster master = null;

        string serverIP = string.Empty;
        readonly int server_Port = ConfigBaseData.COMM_TCP_PORT;

        /// <summary>
        /// Set to true only after client and master are built. Cleared only by CloseCOM. The worker
        /// exits on its next tick once it is false.
        /// </summary>
        bool isOpen = false;         //是否打开联网状态

        /// <summary>
        /// While above zero, autoReConnectThread keeps looping. The worker sets it to 1 before
        /// starting that thread, and a successful OpenCOM inside the thread sets it back to 0.
        /// </summary>
        int flag = 0;                   //循环开关
        /// <summary>
        /// Counts successful reconnects. The worker logs and resets it to 0 on its next poll under
        /// the lock.
        /// </summary>
        int reconnectTimes = 0;         //重新连接次数

        /// <summary>
        /// Unlike the config overload, this constructor does not assign tcpModelParam, which the
        /// poll loop reads for the slave, DI start address and DI count.
        /// </summary>
        public UpperCommVer2(int id)
            : base(id, size_buff_input: 24, size_buff_output: 8)
        {
            InitCOM();
            mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            mBackgroundWorker.WorkerSupportsCancellation = true;
            mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;

            if (IsAutoOpenCOM) { OpenCOM(); }
        }

        /// <summary>
        /// tcpModelParam is copied before OpenCOM, so the worker that OpenCOM may start already
        /// sees it.
        /// </summary>
        public UpperCommVer2(strUpperConfig config)
            : base(config, size_buff_input: 24, size_buff_output: 8)
        {
            InitCOM();
            this.tcpModelParam = config.tcpModelParam;
            mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            mBackgroundWorker.WorkerSupportsCancellation = true;
            mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;

            if (IsAutoOpenCOM) { OpenCOM(); }
        }

        public override int CommPort
        {
            get { return base.CommPort; }
            set { base.CommPort = value; }
        }

        public override bool IsOpen
        {
            get { return this.isOpen;}
        }

        /// <summary>
        /// Releases the Modbus master and the socket, then drops both shared buffers.
        /// </summary>
        protected override void on_dispose()
        {
            if (null != master) master.Dispose();
            if (null != client) client.Close();

            mDataBuff_Command = mDataBuff_Receive = null;
        }

        /// <summary>
        /// Shows the collector address that is derived from CommPort, not a serial port number.
        /// </summary>
        public override string ToString()
        {
            return string.Format("COM-{0}", Int32_to_IP(CommPort));
        }

        /// <summary>
        /// serverIP is computed only here, and only for the NetSerial device type. For other types,
        /// or when the conversion throws, it keeps its previous value, which starts as an empty
        /// string.
        /// </summary>
        protected override void init_com_param()
        {
            if (this.CommType == (int)BIMS_RuntimeObject.DeviceType.NetSerial)  //TCPIP
            {
                try
                {
                    serverIP = Int32_to_IP(this.CommPort);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 初始化串口
        /// </summary>
        /// <returns></returns>
        public override bool InitCOM()
        {
            // Releases any existing master and client but does not null them. It then recomputes
            // serverIP, so a changed CommPort takes effect only after this call. It always returns
            // true.
            lock(mLockObj)
            {
                if (null != master) master.Dispose();
                if (null != client) client.Close();

                this.init_com_param();
                return true;
            }
        }

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns></returns>
        public override bool OpenCOM()
        {
            // Old connections are released only after the ping succeeds, and the new TcpClient
            // connects synchronously inside the lock. isOpen is never cleared here. The finally
            // block therefore also runs renew_worker when an earlier open left isOpen true and
            // this attempt failed.
            lock(mLockObj)
            {
                try
                {
                    if(!NetBaseHelper.PingIP(serverIP, 120))
                    {
                        Trace.TraceError("网络数字采集器模块错误：IP=" + serverIP + " 无法访问 ");
                        return false;
                    }

                    if (null != master) master.Dispose();
                    if (null != client) client.Close();
                    client = new TcpClient(serverIP, server_Port);
                    master = new ModbusMaster(new ModbusSocketStream(client, 500, null), new ModbusTCPProtocol());

                    isOpen = true;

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
                    if (isOpen )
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
            // Requests worker cancellation, closes the socket, disposes the master and clears
            // isOpen. The worker also checks isOpen every 10 ms, so it stops even before
            // CancellationPending is observed. Exceptions are logged, not rethrown.
            lock(mLockObj)
            {
                try
                {
                    if (mBackgroundWorker.IsBusy)
                    {
                        mBackgroundWorker.CancelAsync();
                    }

                    if (null != client) client.Close();
                    if (null != master) master.Dispose();

                    isOpen = false;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by the worker's catch blocks. Each pass waits 20 ms
        /// and retries while the ping fails. Otherwise it closes and reopens the connection, ending
        /// the loop and counting the reconnect once OpenCOM succeeds, or pausing 30 ms before
        /// trying again. Any exception ends the loop and leaves flag at 1.
        /// </summary>
        public void autoReConnectThread()
        {
            while (flag > 0)
            {
                try
                {
                    if (!NetBaseHelper.PingIP(serverIP, 120))
                    {
                        Trace.TraceError("网络数字采集器模块错误：设备网络断开");
                        Thread.Sleep(20);
                        continue;
                    }
                   
                    CloseCOM();

                    if(OpenCOM())
                    {
                        flag = 0;
                        reconnectTimes++;
                    }

                    Thread.Sleep( 30);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing, because replies are decoded inside the worker loop from ModbusMaster
        /// results.
        /// </summary>
        protected override void parse_data_receive(byte[] data_receive, int size_data)
        {
            return;
        }

        /// <summary>
        /// Left empty, because ModbusMaster builds the query frames.
        /// </summary>
        protected override void set_command_query(byte[] data_command, int addr_board, byte index_relay)
        {
            return;
        }

        /// <summary>
        /// Left empty, because this class sends no relay control frames.
        /// </summary>
        protected override void set_command_control(byte[] data_command, int addr_board, byte index_relay, byte status_relay)
        {
            return;
        }

        /// <summary>
        /// Ticks every 10 ms. The loop exits when isOpen is false or cancellation is pending, and
        /// it also breaks after any read failure, leaving the restart to the reconnect thread. When
        /// TransMode is not "tcp", it only idles and checks those exit conditions.
        /// </summary>
        protected override void mBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            DateTime timeLast = DateTime.MinValue; //最近一次系统时间

            while (true)
            {
                Thread.Sleep(10);
                
                if (!isOpen || ((System.ComponentModel.BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                if (string.Equals(TransMode, "tcp"))
                {
                    DateTime timeNow = DateTime.Now; //这次监控循环的开始时间
                    // timeLast starts at MinValue, so the first pass always polls. After that,
                    // boards are read no more often than PollingInterval milliseconds.
                    if (timeNow.Subtract(timeLast).TotalMilliseconds >= PollingInterval) //当前时间与最近一次的时间差大于间隔时间
                    {
                        //记录本次循环
                        timeLast = timeNow;

                        try
                        {
                            // Each board's read happens under mLockObj, so CloseCOM cannot dispose
                            // master in the middle of a read.
                            foreach (KeyValuePair<int, BoardModel> board in copy_boards())
                            {
                                if (!board.Value.bEnable)
                                {
                                    continue; //板块未激活
                                }

                                lock(mLockObj)
                                {
                                    // Closed meanwhile: end the pass, no reconnect.
                                    if (!isOpen) break;
                                    // Logs the first successful poll after a reconnect once, then
                                    // clears the counter.
                                    if (reconnectTimes > 0)
                                    {
                                        Trace.TraceError(">>>>已经出现过一次ModbusException异常");
                                        reconnectTimes = 0;
                                    }

                                    //Read Digital Inputs
                                    bool[] res = master.ReadCoils(tcpModelParam.slave, tcpModelParam.DI_start_address, tcpModelParam.DI_count);

                                    // The statuses are copied only when the coil count returned
                                    // equals the input count. For example, 8 inputs with 8 coils
                                    // returned are copied as 1 or 0, while 7 coils returned mark
                                    // all eight inputs 0xF0.
                                    for(int i=0;i < board.Value._iRelayArrayNumInput; i++)
                                    {
                                        if( res.Length == board.Value._iRelayArrayNumInput)
                                          board.Value._RelayArrayInput[i]._btStatus = (byte)(res[i] ? 1 : 0);
                                        else
                                          board.Value._RelayArrayInput[i]._btStatus = 0xF0;
                                    }
 
                                }

                                // The pause sits outside the lock, so CloseCOM and other lock
                                // holders can run between boards.
                                Thread.Sleep(33);
                            }
                        }
                        catch(IOException ex)
                        {
                            // flag is set before the task starts, because autoReConnectThread
                            // loops only while flag is above zero. All input and output statuses
                            // of enabled boards are then zeroed, and break ends this worker.
                            Trace.TraceError("SocketException: {0}", ex.ToString());
                            flag = 1;
                            Task.Factory.StartNew(() => this.autoReConnectThread());

                            foreach (KeyValuePair<int, BoardModel> board in copy_boards())
                            {
                                if (!board.Value.bEnable)
                                {
                                    continue; //板块未激活
                                }

                                lock(mLockObj)
                                {
                                    //数字量输入
                                    for (int i = 0; i < board.Value._iRelayArrayNumInput; i++)
                                    {
                                        board.Value._RelayArrayInput[i]._btStatus = 0;
                                    }

                                    //数字量输出
                                    for (int i = 0; i < board.Value._iRelayArrayNumOutput; i++)
                                    {
                                        board.Value._RelayArrayOutput[i]._btStatus = 0;
                                    }

                                }
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure gets the same handling as an IOException: log,
                            // start reconnecting, zero the statuses, and end the worker.
                            Trace.TraceError("ModbusException: {0}", ex.ToString());
                            flag = 1;
                            Task.Factory.StartNew(() => this.autoReConnectThread());

                            foreach (KeyValuePair<int, BoardModel> board in copy_boards())
                            {
                                if (!board.Value.bEnable)
                                {
                                    continue; //板块未激活
                                }

                                lock(mLockObj)
                                {
                                    //数字量输入
                                    for (int i = 0; i < board.Value._iRelayArrayNumInput; i++)
                                    {
                                        board.Value._RelayArrayInput[i]._btStatus = 0;
                                    }

                                    //数字量输出
                                    for (int i = 0; i < board.Value._iRelayArrayNumOutput; i++)
                                    {
                                        board.Value._RelayArrayOutput[i]._btStatus = 0;
                                    }
                                }                              
                            }

                            break;
                        }
                    }
                }
            }
        }

    }
    #endregion
}
