/*
 * Polls a network collector over raw TCP using its own 8-byte frames. The connection, reconnect
 * and worker structure match the Modbus TCP version: the collector IP comes from CommPort, OpenCOM
 * pings, connects and starts the worker, and failures trigger autoReConnectThread. Here the
 * connection is a NetworkStream with 2-second read and write timeouts. On each poll, every enabled
 * board is sent a query frame with an additive checksum, and the worker reads exactly 8 reply
 * bytes. A reply that starts with 0x22 and passes the checksum carries a 16-bit input mask and a
 * 16-bit output mask, which are unpacked into the board's relay arrays.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading.Tasks;
using BIMS_GlobalHelper.GHelper_NetBase;
using System.Threading;
using System.Collections.Generic;

namespace BIMS_HardwareDevice.CommDevices
{
    #region UpperCommVer3
    /// <summary>
    /// 上位机通信设备- 版本3
    /// 绍兴网络版
    /// </summary>
    public class UpperCommVer3 : UpperCommModel
    {
        /// <summary>
        /// Closed and set to null together with stream wherever the connection is torn down.
        /// </summary>
        TcpClient client = null;
        /// <summary>
        /// Obtained from client in OpenCOM. Used for every write and read in the poll loop and in
        /// write_command.
        /// </summary>
        NetworkStream stream = null;

        string serverIP = string.Empty;
        readonly int server_Port = ConfigBaseData.COMM_TCP_PORT;

        /// <summary>
        /// Set to true only after the stream and its timeouts are ready. Cleared only by CloseCOM.
        /// The worker stops once it is false.
        /// </summary>
        bool isOpen = false;         //是否打开联网状态

        /// <summary>
        /// While above zero, autoReConnectThread keeps looping. The worker sets it to 1 on failure,
        /// and a successful reopen sets it to 0.
        /// </summary>
        int flag = 0;                   //循环开关
        /// <summary>
        /// Incremented per successful reconnect. The worker logs and clears it on its next poll.
        /// </summary>
        int reconnectTimes = 0;         //重新连接次数

        /// <summary>
        /// Does not assign tcpModelParam, unlike the config overload.
        /// </summary>
        public UpperCommVer3(int id)
            : base(id, size_buff_input: 24, size_buff_output: 8)
        {
            InitCOM();
            mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            mBackgroundWorker.WorkerSupportsCancellation = true;
            mBackgroundWorker.DoWork += mBackgroundWorker_DoWork;

            if (IsAutoOpenCOM) { OpenCOM(); }
        }

        /// <summary>
        /// InitCOM runs first so that serverIP is known before OpenCOM pings it.
        /// </summary>
        public UpperCommVer3(strUpperConfig config)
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
        /// Closes the socket and stream, nulls both, and drops the shared command and receive
        /// buffers.
        /// </summary>
        protected override void on_dispose()
        {
            if (null != client) client.Close();
            if (null != stream) stream.Close();

            client = null; stream = null;

            mDataBuff_Command = mDataBuff_Receive = null;
        }

        /// <summary>
        /// Shows the collector IP derived from CommPort.
        /// </summary>
        public override string ToString()
        {
            return string.Format("COM-{0}", Int32_to_IP(CommPort));
        }

        /// <summary>
        /// serverIP is set only for the NetSerial device type. Otherwise, or if the conversion
        /// throws, it keeps its previous value.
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
            // Nulls client and stream after closing them, so later close calls skip them. It then
            // recomputes serverIP and always returns true.
            lock(mLockObj)
            {
                if (null != client) client.Close();
                if (null != stream) stream.Close();

                client = null;
                stream = null;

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
            // Tears down any old connection only after the ping succeeds. isOpen is not cleared on
            // failure, so an earlier successful open still lets the finally block restart the
            // worker.
            lock(mLockObj)
            {
                try
                {
                    if(!NetBaseHelper.PingIP(serverIP, 120))
                    {
                        Trace.TraceError("网络数字采集器模块错误：IP=" + serverIP + " 无法访问 ");
                        return false;
                    }

                    if (null != client) client.Close();
                    if (null != stream) stream.Close();
                    client = new TcpClient(serverIP, server_Port);
                    // The timeouts below make a stalled Read or Write throw instead of blocking
                    // forever while the poll loop holds mLockObj.
                    stream = client.GetStream();

                    // 设置读取超时
                    stream.ReadTimeout = stream.WriteTimeout = 2000; // 2s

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
            // Cancels the worker, closes and nulls the stream and client, and clears isOpen.
            // Errors are only logged.
            lock(mLockObj)
            {
                try
                {
                    if (mBackgroundWorker.IsBusy)
                    {
                        mBackgroundWorker.CancelAsync();
                    }

                    if (null != client) client.Close();
                    if (null != stream) stream.Close();

                    client = null;
                    stream = null;
                    isOpen = false;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Started by the worker's catch blocks. The loop retries every 20 ms while the ping fails.
        /// Otherwise it closes, reopens and exits after the first successful OpenCOM, which also
        /// restarts the worker. Any exception ends the loop.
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
        /// Does nothing, because replies are read and decoded directly in the worker loop.
        /// </summary>
        protected override void parse_data_receive(byte[] data_receive, int size_data)
        {
            return;
        }

        /// <summary>
        /// Sends the whole command buffer, so the stream must already exist, which means a
        /// successful OpenCOM.
        /// </summary>
        protected override void write_command()
        {
            stream.Write(mDataBuff_Command, 0, mDataBuff_Command.Length);
        }

        /// <summary>
        /// addr_board and index_relay are not used, so every board receives the same query. The
        /// checksum is the low byte of the sum of bytes 0 to 6: 0x55 + 0x01 + 0x10 = 0x66.
        /// </summary>
        protected override void set_command_query(byte[] data_command, int addr_board, byte index_relay)
        {
            data_command[0] = 0x55;                 //帧首
            data_command[1] = 0x01;                 //主机地址
            data_command[2] = 0x10;                 //指令码--读取输入寄存器
            data_command[3] = 0x00;                 //起始地址byte1
            data_command[4] = 0x00;                 //起始地址byte2
            data_command[5] = 0x00;                 //读取数量byte1
            data_command[6] = 0x00;                 //读取数量byte2
            int iSum = 0;
            for (int i = 0; i < 7; i++) { iSum += data_command[i]; }
            data_command[7] = (byte)(iSum % 256);      //校验和
        }

        /// <summary>
        /// Byte 6 carries index_relay, and status_relay is not used. For index_relay 3 the checksum
        /// is 0x55 + 0x01 + 0x12 + 0x03 = 0x6B.
        /// </summary>
        protected override void set_command_control(byte[] data_command, int addr_board, byte index_relay, byte status_relay)
        {
            data_command[0] = 0x55;                 //帧首
            data_command[1] = 0x01;                 //主机地址
            data_command[2] = 0x12;                 //指令码--控制继电器线圈
            data_command[3] = 0x00;                 //起始地址byte1
            data_command[4] = 0x00;                 //起始地址byte2
            data_command[5] = 0x00;                 //写入值byte1
            data_command[6] = (byte)(index_relay % 256);     //写入值byte2
            int iSum = 0;
            for (int i = 0; i < 7; i++) { iSum += data_command[i]; }
            data_command[7] = (byte)(iSum % 256);      //校验和
        }

        /// <summary>
        /// Unlike the Modbus version there is no sleep at the top of the loop, so between polls it
        /// keeps rechecking the time and the exit conditions. It exits on isOpen false,
        /// cancellation, or any failure.
        /// </summary>
        protected override void mBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            DateTime timeLast = DateTime.MinValue; //最近一次系统时间

            while (true)
            {
                // This is the only normal exit, and it marks the worker result as cancelled.
                if (!isOpen || ((System.ComponentModel.BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                if (string.Equals(TransMode, "tcp"))
                {
                    DateTime timeNow = DateTime.Now; //这次监控循环的开始时间
                    // timeLast starts at MinValue, so the first pass polls at once. After that,
                    // boards are polled at most once per PollingInterval.
                    if (timeNow.Subtract(timeLast).TotalMilliseconds >= PollingInterval) //当前时间与最近一次的时间差大于间隔时间
                    {
                        //记录本次循环
                        timeLast = timeNow;

                        try
                        {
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
                                    // The query is built in the shared command buffer under
                                    // mLockObj. Writing it and reading the reply therefore form
                                    // one step that other lock holders cannot interleave.
                                    set_command_query(mDataBuff_Command, board.Value._Addr, 0);
                                    stream.Write(mDataBuff_Command, 0, mDataBuff_Command.Length);

                                    // The reply is read until its 8 bytes are in, so no leftover
                                    // bytes are decoded; a connection closed by the collector throws,
                                    // and the catch below reconnects.
                                    mDataBuff_Receive[0] = 0x00;
                                    int nCount = 0, nRead;
                                    while (nCount < 8 && (nRead = stream.Read(mDataBuff_Receive, nCount, 8 - nCount)) > 0) nCount += nRead;
                                    if (nCount < 8) throw new System.IO.IOException("Connection closed by the collector");

                                    // A reply is accepted only if it starts with 0x22 and the low
                                    // byte of the sum of bytes 0 to 6 equals byte 7. A rejected
                                    // reply leaves the board's statuses unchanged.
                                    if( mDataBuff_Receive[0] == 0x22 &&
                                        (mDataBuff_Receive[0] + mDataBuff_Receive[1] + mDataBuff_Receive[2] + mDataBuff_Receive[3] + mDataBuff_Receive[4] + mDataBuff_Receive[5] +mDataBuff_Receive[6] ) %256 ==mDataBuff_Receive[7])
                                    {
                                        // Byte 3 is the high byte and byte 4 the low byte of the
                                        // input mask. For example, 0x00 0x05 gives 0x0005, which
                                        // turns on inputs 1 and 3.
                                        ushort dataBack = mDataBuff_Receive[3];
                                        dataBack = (ushort)((dataBack << 8) | mDataBuff_Receive[4]);

                                        for(int i=0;i < board.Value._iRelayArrayNumInput; i++)
                                        {
                                            // Shift binds tighter than &, so this tests bit i of
                                            // the mask. Inputs past the sixteenth find no bit set
                                            // and read as off.
                                            bool status = (1 << i & dataBack) >= 1;
                                            board.Value._RelayArrayInput[i]._btStatus = (byte)(status ? 1 : 0);
                                        }

                                        // Bytes 5 (high) and 6 (low) form the output mask,
                                        // unpacked bit by bit in the same way.
                                        dataBack = mDataBuff_Receive[5];
                                        dataBack = (ushort)((dataBack << 8) | mDataBuff_Receive[6]);

                                        for(int i=0;i < board.Value._iRelayArrayNumOutput; i++)
                                        {
                                            bool status = (1 << i & dataBack) >= 1;
                                            board.Value._RelayArrayOutput[i]._btStatus = (byte)(status ? 1 : 0);
                                        }
                                    }
                                }

                                // The pause sits outside the lock, so CloseCOM can run between
                                // boards.
                                Thread.Sleep(33);
                            }
                        }
                        catch (SocketException ex)
                        {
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
                            // Covers IOException from stream timeouts or the connection closing,
                            // along with any other failure. It handles them the same way as the
                            // SocketException catch.
                            Trace.TraceError("TCPException: {0}", ex.ToString());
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
