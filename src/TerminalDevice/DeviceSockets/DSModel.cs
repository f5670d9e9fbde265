/*
 * Keeps one terminal device's group, name, address and TCP socket. It sends text over the socket
 * and runs a thread-pool loop that polls the socket and decodes what arrives. CreateInstance
 * chooses the class from the device name. DSModel sends text unchanged and decodes received bytes
 * as UTF-8. DS_InsideScreen only builds command strings, and DS_CardReader parses card messages
 * and replies after every ten parsed ones. DS_PiPad uses the same socket path when
 * ConfigManager.PiPadSDKVersionFlag is 0. Otherwise format_sendMsg caches fields and picks
 * m_lastSendType, SendData turns them into PiPadAPI calls, and CallbackFun takes replies from the
 * SDK. The receive loop and UpdateSocket/UpdateEndpoint hand off through m_bStopWait,
 * m_bOnWaitForData and an AutoResetEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using BIMS_RuntimeObject;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BIMS_HardwareDevice.TerminalDevice.DeviceSockets
{
    /// <summary>
    /// Base device connection. Both constructors run init_base before init_more, so the receive
    /// buffer, thread callback and stop event exist before any subclass setup.
    /// </summary>
    public class DSModel : IDisposable
    {

        #region PiPad回调函数事件
        /// <summary>
        /// Handed to PiPadAPI.setCallBack when iDevicesID is set to a positive id. DS_PiPad's
        /// constructor binds it to CallbackFun; in the other classes it stays null.
        /// </summary>
        public PiPadAPI.NetCtl_Callback Event_ReceiveData2 = null;
        #endregion
        #region 设备消息接收事件

        //通知设备消息接收事件
        public delegate void Proc_ReceiveData(string group_name, string device_name, string device_ip, string parse_message);
        /// <summary>
        /// Backing delegate for Event_ReceiveData. invokeEvent and the receive loop call it
        /// directly with this device's group, name, ip and the parsed text.
        /// </summary>
        private Proc_ReceiveData m_proc_receiveData = null;


        public event Proc_ReceiveData Event_ReceiveData
        {
            add
            {
                // The add and remove accessors retry a compare-exchange until no other thread has
                // changed m_proc_receiveData in between, so concurrent subscriptions are not lost.
                Proc_ReceiveData current = m_proc_receiveData;
                Proc_ReceiveData expected;
                do
                {
                    expected = current;
                    current = System.Threading.Interlocked.CompareExchange(ref m_proc_receiveData, (Proc_ReceiveData)Delegate.Combine(expected, value), expected);
                } while ((object)current != (object)expected);
            }
            remove
            {
                Proc_ReceiveData current = m_proc_receiveData;
                Proc_ReceiveData expected;
                do
                {
                    expected = current;
                    // Delegate.Remove drops the last matching subscription. If value was never
                    // added, the result equals expected and the same delegate is stored back.
                    current = System.Threading.Interlocked.CompareExchange(ref m_proc_receiveData, (Proc_ReceiveData)Delegate.Remove(expected, value), expected);
                } while ((object)current != (object)expected);
            }
        }
        #endregion
        /// <summary>
        /// Raises Event_ReceiveData for this device with msg as the parsed text.
        /// DS_PiPad.CallbackFun uses it for reads that come from the SDK; with no subscribers
        /// nothing happens.
        /// </summary>
        public void invokeEvent(string msg)
        {
          
            if (null != m_proc_receiveData)
            {
                m_proc_receiveData(m_group, m_name, m_ip, msg);
            }
      
        }

        #region Sock通讯部分
        /// <summary>
        /// Counts card-reader messages that parsed. DS_CardReader.parse_receive increments it, and
        /// DS_CardReader.end_receive resets it to 0 once it reaches 10.
        /// </summary>
        protected int m_iMsgParseCount = 0;
        protected string m_group = string.Empty;        //当前设备所处组别描述，如"内屏幕组"
        protected string m_name = string.Empty;         //当前设备名称描述，如"内屏幕"
        protected string m_ip = string.Empty;           //当前设备Ip地址
        protected int m_port = 40010;                    //当前设备Tcp通讯端口
        protected Socket m_skt = null;                  //当前设备Tcp通讯Socket
        /// <summary>
        /// Set to 1 by UpdateSocket, by the socket constructor and by CallbackFun. Set to 0 when a
        /// send, heartbeat or receive pass finds the socket no longer connected.
        /// </summary>
        protected int m_state = 0;                      //当前设备时时通讯状态 0：断开 1：连接
        /// <summary>
        /// In the shown code this holds either "未运行" or "已运行". DS_PiPad switches it from the Serial
        /// field of card-reader replies.
        /// </summary>
        protected string m_work_state = "未运行";	      //当前设备时时通讯状态  





        /// <summary>
        /// Allocated once by init_base with m_size_buff (1024) bytes. One Receive call reads at
        /// most that much, so a longer burst is split across loop passes and each pass is parsed on
        /// its own.
        /// </summary>
        protected byte[] m_buff_receiveData = null;
        /// <summary>
        /// Result of the latest parse_receive call in the receive loop, exposed by strLastMessage.
        /// It may be empty when the bytes did not parse.
        /// </summary>
        protected string msg_parse = string.Empty;
        /// <summary>
        /// True from StartReceiveThread until the loop exits. UpdateSocket and UpdateEndpoint test
        /// it to decide whether they must wait for the loop.
        /// </summary>
        protected volatile bool m_bOnWaitForData = false;
        /// <summary>
        /// Set true to make the loop break on its next pass. It is volatile so the pool thread sees
        /// the change without other synchronisation.
        /// </summary>
        protected volatile bool m_bStopWait = false;
        protected const int m_size_buff = 1024;
        private System.Threading.WaitCallback m_proc_receiveThread = null;
        /// <summary>
        /// Signalled by the loop as its last step. UpdateSocket and UpdateEndpoint block on it
        /// before closing the socket.
        /// </summary>
        private System.Threading.AutoResetEvent m_event_stopReceiveThread = null;
        //pi-pad专用发送控制
        protected sbyte m_lastSendType = -1;
        /// <summary>
        /// SDK login id: -1 means logged out and a positive value means logged in. DS_PiPad's SDK
        /// calls return early unless it is above 0.
        /// </summary>
        protected int m_lastDevice_id = -1;

        
        //Devices的类型
        protected int m_dsType = 0;
        //临时记录上次发送消息的显示时间
        protected string m_lastMsg_showTime = "0,0,0";
        //临时记录上次收到的数据消息文本 专用于从显示器或读卡器通知处读取当前数据
        protected string m_lastReceiveText2 = string.Empty;
        /// <summary>
        /// Reused by CallbackFun and reallocated only when a callback's size differs from the
        /// previous one.
        /// </summary>
        protected byte[] m_temp_bt = null;//回调数据缓存
        /// <summary>
        /// Updated by DS_PiPad on every socket parse and every SDK callback, whether or not the
        /// data parses.
        /// </summary>
        public DateTime m_lastReceiveTime = DateTime.MinValue;


        #region 外部访问属性与方法
        //获取设备组名称
        /// <summary>
        /// 获取设备组名称
        /// </summary>
        public string strGroupName
        {
            get { return m_group; }
            set { m_group = value; }
        }

        //获取当前设备名称
        /// <summary>
        /// 获取当前设备名称
        /// </summary>
        public string strName
        {
            get { return m_name; }
        }

        //获取当前设备IP地址
        /// <summary>
        /// 获取当前设备IP地址
        /// </summary>
        public string strIP
        {
            get { return m_ip; }
        }

        //获取当前设备TCP端口
        /// <summary>
        /// 获取当前设备TCP端口
        /// </summary>
        public int iPort
        {
            get { return m_port; }
        }

        //设置或获取当前设备连接状态
        /// <summary>
        /// 设置或获取当前设备连接状态
        /// </summary>
        public int iState
        {
            get { return m_state; }
            // Stores the value only; unlike iDevicesID, no state-change event is raised.
            set {  m_state = value; }
        }

        //获取是否使用旧版PiPadSDK
        /// <summary>
        /// 获取是否使用旧版PiPadSDK
        /// </summary>
        public virtual  bool isOldVersion
        {
            get
            {
                // Read on every call, so DS_PiPad follows a runtime change of the flag by
                // switching between the socket and SDK paths.
                if (ConfigManager.PiPadSDKVersionFlag == 0)
                    return true;
                else
                    return false;
            }
        }

        //设置或获取当前设备工作状态
        /// <summary>
        /// 设置或获取当前设备工作状态
        /// </summary>
        public string iWorkState
        {
            get { return m_work_state; }
            set {  m_work_state = value; }
        }

        //获取当前设备接收到的最后一个消息
        /// <summary>
        /// 获取当前设备接收到的最后一个消息
        /// </summary>
        public string strLastMessage
        {
            get { return msg_parse; }
        }


        #region 释放接口
        public void Dispose()
        {
            // UpdateEndpoint stops the receive thread and closes the socket.
            UpdateEndpoint(m_ip, m_port);
            // Closed only after UpdateEndpoint, because UpdateEndpoint may still wait on this
            // event for the receive loop to exit.
            m_event_stopReceiveThread.Close();
        }
        #endregion
        #region 功能方法
        //更新Socket
        /// <summary>
        /// 更新Socket
        /// </summary>
        public virtual void UpdateSocket(Socket _socket)
        {
            if (null == _socket) { return; }   //不允许修改连接信息

            //关闭原始Socket
            if (m_bOnWaitForData)
            {
                // Setting the flag makes the loop break; WaitOne returns once the loop calls Set
                // on exit. The flag is then cleared so a later StartReceiveThread's loop does not
                // stop at once. The old socket is closed only after this, so the loop is not
                // reading from it while it closes.
                m_bStopWait = true;
                m_event_stopReceiveThread.WaitOne();
                m_bStopWait = false;
            }
            if (null != m_skt)
            {
                try { m_skt.Close(); }
                catch (Exception ex) { System.Diagnostics.Trace.TraceError(ex.ToString()); }
            }
            //连接新Socket
            m_skt = _socket;
            // Marks the new socket connected but starts no receive loop; the caller must call
            // StartReceiveThread afterwards.
            m_state = 1;
        }

        //更新EndPoint
        /// <summary>
        /// 更新EndPoint
        /// </summary>
        public virtual void UpdateEndpoint(string _ip, int _port)
        {
            //关闭原始Socket
            if (m_bOnWaitForData)
            {
                m_bStopWait = true;
                m_event_stopReceiveThread.WaitOne();
                m_bStopWait = false;
            }
            if (null != m_skt)
            {
                try { m_skt.Close(); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
            }
            //连接新Endpoint
            m_state = 0;
            // Only the state and address change here. A new socket has to arrive through
            // UpdateSocket before data flows again.
            m_ip = _ip;
            m_port = _port;
        }

        //发送数据/调用格式化函数
        /// <summary>
        /// 发送数据/调用格式化函数
        /// </summary>
        /// <param name="message"></param>
        public virtual void SendData(string message)
        {
            if (null == m_skt) { return; }   //不存在Socket连接
            try
            {
                // A null or empty result from format_sendMsg cancels the send. The base version
                // returns the message unchanged.
                string msg = format_sendMsg(message);
                if (string.IsNullOrEmpty(msg)) { return; }
                // No terminator or length prefix is added, so any framing must come from
                // format_sendMsg's output.
                Byte[] bt = System.Text.Encoding.UTF8.GetBytes(msg);
                if (null != bt)
                {
                    m_skt.Send(bt);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            finally
            {
                // Socket.Connected reflects the last I/O operation, so a failed Send leaves it
                // false and m_state drops to 0 here.
                if (!m_skt.Connected) { m_state = 0; }
            }
        }

        //发送图片
        /// <summary>
        /// 发送图片--新版的PiPadSDK已经提供了图片调用函数
        /// </summary>
        /// <param name="message"></param>
        public virtual void SendPhoto(string filePath, int is_bg_or_photo = 0)
        { }

        //更新连接网络最后一个历史消息
        /// <summary>
        /// 更新连接网络最后一个历史消息
        /// </summary>
        public virtual void UpdateHistroyMessage(string msg)
        {
        }
        //更新连接网络最后一个历史数据
        /// <summary>
        /// 更新连接网络最后一个历史数据
        /// </summary>
        public virtual void UpdateHistroyData(string data)
        { }

        //更新连接网络最后一个上岗信息
        /// <summary>
        /// 更新连接网络最后一个上岗信息
        /// </summary>
        public virtual void UpdateHistoryBeginWorkInfo(string info)
        { }

        //设置或获取Devices的类型
        /// <summary>
        /// 设置或获取Devices的类型
        /// </summary>
        public int iDevicesType
        {
          
            get
            {
                return m_dsType;
            }
            set
            {
                m_dsType = value;
            }
        }

        //设置或获取Pi-Pad连接ID
        /// <summary>
        /// 设置或获取Pi-Pad连接ID
        /// </summary>
        public int iDevicesID
        {
            get
            {
                return m_lastDevice_id;
            }
            set
            {
                // -1 resets the send type and reports a disconnect and "未运行" through
                // DataExchangeService. A positive id registers Event_ReceiveData2 with the SDK. 0
                // or other negative values are only stored.
                m_lastDevice_id = value;
                if (m_lastDevice_id == -1)
                {
                    m_lastSendType = -1;
                    m_state = 0;
                    m_work_state = "未运行";
                    DataExchangeService.TargiConnectStateChangeEvent(m_group, m_name, m_ip, m_state);
                    DataExchangeService.TargiWorkStateChangeEvent(m_group, m_name, m_ip, m_work_state);
                }//退出
                else if (m_lastDevice_id > 0)//登陆成功
                {
                    //设置回调函数
                    PiPadAPI.setCallBack(m_lastDevice_id, Event_ReceiveData2);         
                }
            }
        }

        //检查设备是否处于连接状态
        /// <summary>
        /// 检查设备是否处于连接状态
        /// </summary>
        public virtual bool BeatCheck()
        {
            if (null != m_skt)
            {
                try
                {
                    // A fixed heartbeat string is sent as UTF-8. Whether the device counts as
                    // alive depends only on Socket.Connected afterwards; no reply is read.
                    Byte[] bt = System.Text.Encoding.UTF8.GetBytes("ACFCF000F0");
                    m_skt.Send(bt);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
                finally
                {
                    if (!m_skt.Connected) { m_state = 0; }
                }
                // Send exceptions are logged, not thrown. A failed send that drops the connection
                // therefore shows up as a false return.
                return m_skt.Connected;
            }
            return false;
        }

        //启动接收线程
        /// <summary>
        /// 启动接收线程
        /// </summary>
        public virtual void StartReceiveThread()
        {
            // Refuses to start without a socket, or while a loop already runs, so at most one loop
            // is started per call sequence.
            if (m_skt == null || m_bOnWaitForData) { return; }
            // QueueUserWorkItem returns true when the work item was queued. The state argument is
            // not read by onReceiveThread.
            m_bOnWaitForData = System.Threading.ThreadPool.QueueUserWorkItem(m_proc_receiveThread, this);
        }

        #endregion
        #endregion
        #endregion
        #region 构造函数
        //根据设备名称创建对应的设备实例
        /// <summary>
        /// 根据设备名称创建对应的设备实例
        /// </summary>
        public static DSModel CreateInstance(string _group, string _name, string _ip, int _port)
        {
            DSModel model;
            // "InsideScreen" and "CardReader" must match exactly. Any name containing "PiPad",
            // such as "PiPad_2", yields DS_PiPad with the full name kept. Anything else becomes a
            // plain DSModel named "Unknown".
            if (string.Equals(_name, "InsideScreen"))
            {
                model = new DS_InsideScreen(_group, _ip, _port);
            }
            else if (string.Equals(_name, "CardReader"))
            {
                model = new DS_CardReader(_group, _ip, _port);
            }
            else if (string.Equals(_name, "PiPad") || _name.IndexOf("PiPad") >= 0)
            {
                model = new DS_PiPad(_group, _ip, _port, _name);
            }
            else
            {
                model = new DSModel(_group, "Unknown", _ip, _port);
            }
            return model;
        }

        /// <summary>
        /// Endpoint-only constructor: there is no socket yet, so m_state is 0 until UpdateSocket
        /// supplies one.
        /// </summary>
        public DSModel(string _group, string _name, string _ip, int _port)
        {
            m_group = _group;
            m_name = _name;
            m_ip = _ip;
            m_port = _port;
            m_skt = null;
            m_state = 0;
            init_base();
            init_more();
        }


        public DSModel(string _group, string _name, Socket _socket)
        {
            m_group = _group;
            m_name = _name;
            if (null != _socket)
            {
                m_skt = _socket;
                // The remote endpoint is cast to IPEndPoint to fill in the address and port.
                System.Net.IPEndPoint ep = (System.Net.IPEndPoint)_socket.RemoteEndPoint;
                m_ip = ep.Address.ToString();
                m_port = ep.Port;
                m_state = 1;
            }
            else
            {
                m_skt = null;
                m_ip = string.Empty;
                // Same default port as the field initializer.
                m_port = 40010;
                m_state = 0;
            }
            init_base();
            init_more();
        }


        private void init_base()
        {
            // The buffer and thread callback are created only if missing. The stop event is
            // created on every call.
            if (null == m_buff_receiveData)
            {
                m_buff_receiveData = new byte[m_size_buff];
            }
            if (null == m_proc_receiveThread)
            {
                m_proc_receiveThread = new System.Threading.WaitCallback(onReceiveThread);
            }
            m_event_stopReceiveThread = new System.Threading.AutoResetEvent(false);
        }
        /// <summary>
        /// Hook called from both base constructors after init_base. In C# it runs before a derived
        /// constructor's body, so an override can rely on field initializers but not on values set
        /// in that body.
        /// </summary>
        protected virtual void init_more()
        {
        }
        #endregion

        #region 工作接口
        //格式化发送消息
        protected virtual string format_sendMsg(string msg)
        {
            return msg;
        }

        //解析接收消息
        protected virtual string parse_receive(byte[] data, int size)
        {
            // Null data or zero size gives an empty string, so the receive loop raises no event.
            if (null != data && 0 != size)
            {
                try
                {
                    // Each receive is decoded separately. A UTF-8 character split across two
                    // receives becomes replacement characters rather than an exception.
                    string msg = System.Text.Encoding.UTF8.GetString(data, 0, size);
                    return msg;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                    return string.Format("数据解析错误");
                }
            }
            else{
                return string.Empty;
            }
        }
        //每次接收数据结束调用
        protected virtual void end_receive()
        {
        }
        #endregion
        #region 线程函数
        /// <summary>
        /// Each pass checks Available and calls Receive only when bytes are waiting. Receive
        /// therefore returns immediately, and the stop flag or a null socket is noticed on the next
        /// pass.
        /// </summary>
        private void onReceiveThread(object state)
        {
            // Clears any earlier signal, so a waiting UpdateSocket or UpdateEndpoint is released
            // only when this run exits.
            m_event_stopReceiveThread.Reset();
            while (true)
            {
                if (m_bStopWait) { break; }
                if (null == m_skt) { break; }
                try
                {
                    if (0 < m_skt.Available)
                    {
                        int iSize = m_skt.Receive(m_buff_receiveData);
                        msg_parse = parse_receive(m_buff_receiveData, iSize);
                        // A parse result of exactly "try" skips both the event and end_receive.
                        if (msg_parse != "try")
                        {
                            if (!string.IsNullOrEmpty(msg_parse))
                            {
                                if (null != m_proc_receiveData)
                                {
                                    m_proc_receiveData(m_group, m_name, m_ip, msg_parse);
                                }
                            }
                            // end_receive runs for empty parse results as well. Subclasses use it
                            // to answer the device after each received message.
                            end_receive();
                        }
                        // The buffer is zeroed after each handled message.
                        System.Array.Clear(m_buff_receiveData, 0, m_buff_receiveData.Length);
                    }

                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
                finally
                {
                    // Runs on every pass, including passes with no data. Dic_DSModelInfo is
                    // indexed by m_ip, so the entry for this address is also marked disconnected.
                    if (!m_skt.Connected)
                    {
                        m_state = 0;
                        DataExchangeService.Dic_DSModelInfo[m_ip]._state = 0;
                    }
                }
            }
            // The flag is cleared before Set, so a thread released by Set already sees the loop as
            // stopped.
            m_bOnWaitForData = false;
            m_event_stopReceiveThread.Set();
        }
        #endregion
    }

    //内屏幕Socket类
    /// <summary>
    /// 内屏幕Socket类
    /// </summary>
    public class DS_InsideScreen : DSModel
    {
        //格式化文本通知
        /// <summary>
        /// 格式化文本通知
        /// </summary>
        public static string strFormatNotifyText(string notifyText, int days = 0, int hours = 0, int minutes = 1)
        {
            // strFormatNotifyText("Hi", 0, 0, 1) gives "InsideScreen/notify:Hi,0-0-1". DS_PiPad
            // splits the part after "notify:" on ',' and treats item 0 as the text, so notifyText
            // must not contain a comma.
            string msg = string.Format("InsideScreen/notify:{0},{1}", notifyText, string.Format("{0}-{1}-{2}", days, hours, minutes));
            return msg;
        }

        //格式化内屏幕日评分通知
        /// <summary>
        /// 格式化内屏幕日评分通知
        /// </summary>
        public static string strFormatAssessText(int score1, int score2)
        {
            // (85, 90) gives "InsideScreen/assess:85,90". DS_PiPad uses the second score to choose
            // the voice clip.
            string msg = string.Format("InsideScreen/assess:{0},{1}", score1, score2);
            return msg;
        }
        //格式化发送背景图
        /// <summary>
        /// 格式化发送背景图
        /// </summary>
        public static string strFormatWorkerPhotoText(string img_path)
        {
            return string.Format("InsideScreen/backgroundImage:{0}", img_path);
        }

        //格式化发送工号牌显示信息
        /// <summary>
        /// 格式化发送工号牌显示信息
        /// </summary>
        public static string strFormatOutSideScreenText(string work_id, string position,int star_level,int widget_type)
        {
            // The output order is widget type, work id, position, monitor phone (empty when not
            // set), star level. DS_PiPad SendData case 7 reads these by position and converts
            // items 0 and 4 to Int16.
            return string.Format("InsideScreen/outsidescreen:{0},{1},{2},{3},{4}", widget_type, work_id, position,
                !string.IsNullOrEmpty(DataExchangeService.mPipadOutsideScreenMonitorPhone) ? DataExchangeService.mPipadOutsideScreenMonitorPhone : "", //手机号
                star_level);
        }

        //格式化开始工作消息
        /// <summary>
        /// 格式化开始工作消息
        /// </summary>
        public static string strFormatBeginWorkText(string workName, string workDate)
        {
            // DS_PiPad splits this on ',' into name and date, so neither value may contain a
            // comma.
            string msg = string.Format("InsideScreen/beginWork:{0},{1}", workName, workDate);
            return msg;
        }
        public DS_InsideScreen(string _group, string _ip, int _port)
            : base(_group, "InsideScreen", _ip, _port)
        {
        }
    }

    //读卡器Socket
    /// <summary>
    /// 读卡器Socket
    /// </summary>
    public class DS_CardReader : DSModel
    {
    
        //格式化读卡器消息
        /// <summary>
        /// 格式化读卡器消息
        /// </summary>
        public static string strFormatCardReaderCmd(string cmd)
        {
            // DS_PiPad.format_sendMsg takes everything after "getCmd:" as the command, so cmd may
            // itself contain ':'.
            string msg = string.Format("CardReader/getCmd:{0}", cmd);
            return msg;
        }
        //格式化读卡器读卡器设置命令
        /// <summary>
        /// 格式化读卡器设置命令
        /// </summary>
        public static string strFormatCardReaderSetWorkIDAutoReSendCmd(string cmd)
        {
            // DS_PiPad.format_sendMsg ignores cmd for setCmd and sends only the resend interval
            // from configuration.
            string msg = string.Format("CardReader/setCmd:{0}", cmd);
            return msg;
        }

        //解析读卡器接收消息
        /// <summary>
        /// 解析读卡器接收消息
        /// </summary>
        public static bool ParseReceiveMsgText(string devicename, string msg, out string parseMsg)
        {
            // Splits msg on ';' and needs at least two parts. The first part must split on ':'
            // into three or more fields with the card code at index 2. A code equal to
            // "ACFB00010001" or shorter than 28 characters gives "CardID=EmptyCardID"; otherwise
            // the 20 characters from index 8 are used. For a 28-character code, that is characters
            // 8 to 27.
            parseMsg = string.Empty;
            if (string.IsNullOrEmpty(msg)) { return false; }
            if (string.Equals(devicename, "CardReader"))
            {
                string[] msg_items = msg.Split(';');            //按功能分段
                if (msg_items.Length < 2) { return false; }
                string[] item_device = msg_items[0].Split(':');
                string[] item_serial = msg_items[1].Split(':');
                if (item_device[0].Equals("Msg"))
                {
                    if (item_device.Length < 3) { return false; }
                    string cardCode = item_device[2];
                    if (cardCode.Equals("ACFB00010001") || cardCode.Length < 28)
                        parseMsg = "CardID=EmptyCardID";
                    else
                        parseMsg = "CardID=" + cardCode.Substring(8, 20);
                }
                // If the first part is not tagged "Msg", parseMsg can start with ";Serial=". The
                // method returns true whenever no length check fails, even if neither tag matched.
                if (item_serial[0].Equals("Serial"))
                {
                    if (item_serial.Length < 2) { return false; }
                    parseMsg += ";Serial=" + item_serial[1];
                }
                return true;
            }
            else
            {
                return false;
            }
        }


        protected override string parse_receive(byte[] data, int size)
        {
            // An empty result means the receive loop raises no event; end_receive still runs.
            string parseMsg;
            // parseMsg is returned even when parsing failed, and is then empty or partial; only
            // successes raise the counter.
            if (ParseReceiveMsgText("CardReader", base.parse_receive(data, size), out parseMsg))
            {
                m_iMsgParseCount++;
            }
            return parseMsg;
        }

        /// <summary>
        /// Once 10 messages have parsed, sends a fixed command on the socket and restarts the
        /// count. Send errors are logged.
        /// </summary>
        protected override void end_receive()
        {
            try
            {
                // Every tenth parsed message is answered with this command.
                if (m_iMsgParseCount >= 10)
                {
                    Byte[] bt = System.Text.Encoding.UTF8.GetBytes("ACFCF0020001F3;");
                    m_skt.Send(bt);
                    m_iMsgParseCount = 0;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        public DS_CardReader(string _group, string _ip, int _port)
            : base(_group, "CardReader", _ip, _port)
        {
        }

    }

    //PiPad专用Socket类
    /// <summary>
    /// PiPad专用Socket类
    /// </summary>
    public class DS_PiPad : DSModel
    {
        #region Pipad组合消息
        //重启Pipad
        /// <summary>
        /// 重启Pipad
        /// </summary>
        public static string strFormatRebootCmd()
        {
            // Through format_sendMsg this becomes send type 3, and SendData then calls
            // NetCtr_ScreenRestart.
            return string.Format("Main/cmd:Reboot");
        }

        /// <summary>
        /// Notify text sent by SendData case 0. format_sendMsg and UpdateHistroyMessage both write
        /// it.
        /// </summary>
        private string m_lastInsideScreenNotify = string.Empty;
        /// <summary>
        /// Holds "score1,score2"; SendData case 1 splits it into two integers, so the "0,0" default
        /// still parses.
        /// </summary>
        private string m_lastInsideScreenAssess = "0,0";
        /// <summary>
        /// Holds "Name:x;Date:y" as built by the beginWork branch of format_sendMsg.
        /// </summary>
        private string m_lastInsideScreenBeginWorkInfo = string.Empty;
        //上次电子工号牌消息内容
        private string m_lastSendOutsideScreenText = string.Empty;

        /// <summary>
        /// The socket-path parse_receive sets these three fields, and end_receive reads them to
        /// decide whether to answer the card reader.
        /// </summary>
        private string m_lastReceiveDevice = string.Empty;
        private string m_lastReceiveText = string.Empty;
        private bool m_lastReceiveParse = false;

        /// <summary>
        /// Read once when the object is built, unlike isOldVersion, so later configuration changes
        /// do not affect voice playback.
        /// </summary>
        private bool m_bPlayVoice = ConfigManager.PiPadPlayVoice > 0 ? true : false;
        #endregion

        #region 构造
        public DS_PiPad(string _group, string _ip, int _port, string name)
            : base(_group, name, _ip,_port)
        {
            // Binds the SDK callback to this instance; iDevicesID later registers it with the SDK
            // under the login id.
            if (null == Event_ReceiveData2)
                Event_ReceiveData2 = new PiPadAPI.NetCtl_Callback(CallbackFun);
        }
        #endregion

        #region 工作接口
        public override void UpdateSocket(Socket _socket)
        {
            // On the SDK path the socket is ignored and no state changes.
            if (isOldVersion)
            {
                base.UpdateSocket(_socket);
            }
            else
            { }        
        }
       
        //更新EndPoint
        /// <summary>
        /// 更新EndPoint
        /// </summary>
        public override void UpdateEndpoint(string _ip, int _port)
        {
            if (isOldVersion)
            {
                base.UpdateEndpoint(_ip, _port);
            }
            else
            {
                // 已登录则先退出，下次连接或重连线程在新地址登录
                DataExchangeService.disConnectOneDevice(this);
                // The new address is stored without logging in; the login happens elsewhere.
                m_ip = _ip;
                m_port = _port;
            }
        }

        public override void SendPhoto(string filePath, int is_bg_or_photo = 0)
        {
            try
            {
                if (isOldVersion)
                {
                    base.SendPhoto("", 0);
                }
                else
                {
                    // Requires a successful login (id above 0). The path's '/' separators become
                    // '\' before the SDK call, and a nonzero result is logged.
                    if (m_lastDevice_id <= 0)
                        return;
                    int result = PiPadAPI.NetCtr_ScreenUpdateBackground(m_lastDevice_id, filePath.Replace("/", "\\"),is_bg_or_photo);
                    if (0 != result)
                    {
                        System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送图片失败");
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
            }
        }
        private int Convert2Int(string str)
        {
            // Throws on text that is not a number; SendData's outer catch logs it and skips the
            // rest of that send.
            return Convert.ToInt32(str);
        }
        public override void SendData(string message)
        {
            try
            {
                if (isOldVersion)
                {
                    base.SendData(message);
                }
                else
                {
                    // The returned string only decides whether to continue and is not sent.
                    // format_sendMsg's real effect is caching fields and setting m_lastSendType.
                    // It runs before the login check, so the caches update even while logged out.
                    string strText = format_sendMsg(message);
                    if (string.IsNullOrEmpty(strText))
                    {
                        return;
                    }
                    if (m_lastDevice_id <= 0)
                        return;
                    // -1 and any value without a case make no SDK call.
                    switch (m_lastSendType)
                    {
                        case 0:
                            // "0,0,1" gives days 0, hours 0, minutes 1 for NetCtr_ScreenPrint.
                            string[] m_lastMsg_showTime_array = m_lastMsg_showTime.Split(',');
                            if (0 != PiPadAPI.NetCtr_ScreenPrint(m_lastDevice_id, m_lastInsideScreenNotify, Convert.ToInt32(m_lastMsg_showTime_array[0].Trim()), Convert.ToInt32(m_lastMsg_showTime_array[1].Trim()), Convert.ToInt32(m_lastMsg_showTime_array[2].Trim())))
                                System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送消息失败");
                            break;
                        case 1:
                            string[] InsideScreenAssess = m_lastInsideScreenAssess.Split(',');
                            int iScore1 = Convert.ToInt32(InsideScreenAssess[0].Trim());
                            int iScore2 = Convert.ToInt32(InsideScreenAssess[1].Trim());
                            if (0 != PiPadAPI.NetCtr_ScreenUpdateAssessResult(m_lastDevice_id, iScore1, iScore2, 0))
                                System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送分数失败");
                            if (m_bPlayVoice)
                            {
                                int voiceValue = 0;
                                //优秀
                                string[] level1_array = ConfigManager.PiPadPlayVoiceOfScore1.Split(',');
                                //良好
                                string[] level2_array = ConfigManager.PiPadPlayVoiceOfScore2.Split(',');
                                //一般
                                string[] level3_array = ConfigManager.PiPadPlayVoiceOfScore3.Split(',');
                                // Each configured value is "low,high", and a score matches when
                                // low <= score2 < high. Levels are tested 1, 2, 3 in order. With
                                // "90,101" for level 1 and score2 95, voiceValue is 1. If no range
                                // matches, 0 is still sent.
                                if (Convert2Int(level1_array[0]) <= iScore2 && iScore2 < Convert2Int(level1_array[1]))
                                    voiceValue = 1;
                                else if (Convert2Int(level2_array[0]) <= iScore2 && iScore2 < Convert2Int(level2_array[1]))
                                    voiceValue = 2;
                                else if (Convert2Int(level3_array[0]) <= iScore2 && iScore2 < Convert2Int(level3_array[1]))
                                    voiceValue = 3;
                                if (0 != PiPadAPI.NetCtr_ScreenSelectVoice(m_lastDevice_id, voiceValue))
                                    System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送播放音频文件失败");
                            }
                            break;
                        case 2:
                            // This reads "Name:x;Date:y" as built under beginWork. Only the first ':'
                            // of each part splits, so a clock time stays whole; a name or date
                            // that contains ';' shifts the split, and the wrong text is sent.
                            string[] nameBeginWork = m_lastInsideScreenBeginWorkInfo.Split(';')[0].Split(new char[] { ':' }, 2);
                            // Passes the text after "Name:" and after "Date:" to
                            // NetCtr_ScreenWorker_in.
                            if (0 != PiPadAPI.NetCtr_ScreenWorker_in(m_lastDevice_id, nameBeginWork[1], m_lastInsideScreenBeginWorkInfo.Split(';')[1].Split(new char[] { ':' }, 2)[1]))
                                System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送上岗/换岗通知失败");
                            break;
                        case 3:
                            if (0 != PiPadAPI.NetCtr_ScreenReStart(m_lastDevice_id))
                                System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "执行重启命令失败");
                            // Reports the device as disconnected and "未运行" whether or not the
                            // restart call returned 0.
                            m_state = 0;
                            m_work_state = "未运行";
                            DataExchangeService.TargiConnectStateChangeEvent(m_group, m_name, m_ip, m_state);
                            DataExchangeService.TargiWorkStateChangeEvent(m_group, m_name, m_ip, m_work_state);
                            break;
                        case 4:
                            PiPadAPI.NetCtr_logout(m_lastDevice_id);
                            // The field is set directly rather than through iDevicesID, so no
                            // state events fire and m_lastSendType is not reset.
                            m_lastDevice_id =-1;
                            break;
                        // Cases 5 and 6 make no SDK call.
                        case 5:

                            break;
                        case 6:


                            break;
                        case 7:
                            //发送电子工号牌内容
                            if(!string.IsNullOrEmpty(m_lastSendOutsideScreenText))
                            {
                                // "1,A01,Desk,,3" gives widget 1, id A01, position Desk, empty
                                // phone and star 3; Split keeps the empty field. Fewer than five
                                // fields, or a non-numeric item 0 or 4, throws inside the inner
                                // try and is logged there.
                                string[] sendOutsideScreenText = m_lastSendOutsideScreenText.Split(',');
                                try{

                                if (0 != PiPadAPI.NetCtr_ScreenWorker(m_lastDevice_id, Convert.ToInt16(sendOutsideScreenText[0]), sendOutsideScreenText[1], sendOutsideScreenText[2], sendOutsideScreenText[3], Convert.ToInt16(sendOutsideScreenText[4])))
                                    System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送电子工号牌信息失败");
                                }
                                catch(Exception ex)
                                {
                                    System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送电子工号牌信息异常：" + ex.ToString());
                                }
                                
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        //检查设备是否处于连接状态
        /// <summary>
        /// 检查设备是否处于连接状态
        /// </summary>
        public override bool BeatCheck()
        {
            if (isOldVersion)
            {
                return base.BeatCheck();
            }
            else
            {
                // The SDK path always reports alive.
                return true;//新版NetCtl_login方法中已提供登陆是否正常检测
            }
        }

        //启动接收线程
        /// <summary>
        /// 启动接收线程
        /// </summary>
        public override void StartReceiveThread()
        {
            if (isOldVersion)
            {
                // On the SDK path no receive loop runs; data arrives through CallbackFun instead.
                base.StartReceiveThread();
            }
            else
            { }
        }

        public override void UpdateHistroyMessage(string msg)
        {
            // These three overrides store text in the caches format_sendMsg also fills. The stored
            // text must match the format SendData parses: notify text, "a,b" for assess,
            // "Name:x;Date:y" for beginWork.
            m_lastInsideScreenNotify = msg;

        }
        public override void UpdateHistroyData(string data)
        {
            m_lastInsideScreenAssess = data;
        }
        public override void UpdateHistoryBeginWorkInfo(string info)
        {
            m_lastInsideScreenBeginWorkInfo = info;
        }

        //重新组建消息发送格式
        protected override string format_sendMsg(string msg)
        {
            // Splits only at the first '/', so later slashes stay in the command. An unrecognised
            // prefix returns null and leaves m_lastSendType unchanged.
            string[] msgItems = msg.Split(new char[] { '/' }, 2);             //按照功能分段
            if (msgItems == null || msgItems.Length < 2) { return null; }
            if (string.Equals(msgItems[0], "InsideScreen"))
            {
                // Prefix shared by every InsideScreen result.
                string msg_s = "Device:InsideScreen;Length:2;";
                string[] itemSetting = msgItems[1].Split(new char[] { ':' }, 2);  //InsideScreen的通讯命令
                if (itemSetting == null || itemSetting.Length < 2) { return null; }
                if (string.Equals(itemSetting[0], "notify"))
                {

                    m_lastSendType = 0;
                    // "Hi,0-0-1" gives "Device:InsideScreen;Length:2;Msg:Hi;Time:0,0,1;". Text
                    // without a comma throws IndexOutOfRangeException, which SendData's outer
                    // catch logs.
                    string[] temp_itemSetting = itemSetting[1].Split(',');
                    m_lastInsideScreenNotify = temp_itemSetting[0];
                    string timeLasted = temp_itemSetting[1].Trim().Replace("-", ",");
                    m_lastMsg_showTime = timeLasted;
                    string original_strText = msg_s + string.Format("Msg:{0};Time:{1};", m_lastInsideScreenNotify, timeLasted);
                    return original_strText;
                }
                else if (string.Equals(itemSetting[0], "assess"))
                {

                    m_lastSendType = 1;
                    m_lastInsideScreenAssess = itemSetting[1];
                    // "85,90" gives "...Sco:85,90;DisplayTime:N;", where N comes from
                    // ConfigManager.iAssessDisplaySeconds.
                    string original_strText = msg_s + string.Format("Sco:{0};DisplayTime:{1};", m_lastInsideScreenAssess, ConfigManager.iAssessDisplaySeconds);
                    return original_strText;
                }
                else if (string.Equals(itemSetting[0], "beginWork"))
                {
                    m_lastSendType = 2;
                    string[] temp_itemSetting = itemSetting[1].Split(',');
                    // "W1,08:30" gives "Name:W1;Date:08:30". SendData case 2 later reads both
                    // parts back.
                    m_lastInsideScreenBeginWorkInfo = string.Format("Name:{0};Date:{1}", temp_itemSetting[0], temp_itemSetting[1]);
                    string original_strText = msg_s + string.Format("{0};", m_lastInsideScreenBeginWorkInfo);
                    return original_strText;
                }else if(string.Equals(itemSetting[0], "outsidescreen")){
                    m_lastSendType=7;
                    m_lastSendOutsideScreenText = itemSetting[1];
                    // Returns the raw field list so SendData case 7 can parse it from the cache.
                    return m_lastSendOutsideScreenText;
                }
                else
                {
                    m_lastSendType = -1;
                    return null;
                }
            }
            else if (string.Equals(msgItems[0], "CardReader"))
            {
                // Splits on every ':', unlike the InsideScreen branch, and needs at least two
                // pieces.
                string[] itemSetting = msgItems[1].Split(':');   //CardReader的通讯命令
                if (itemSetting == null || itemSetting.Length < 2) { return null; }
                if (string.Equals(itemSetting[0], "getCmd"))
                {
                    //前面消息包含'/'故获取格式要用取串方式
                    m_lastSendType = 5;
                    // The Substring skips "CardReader/" and "getCmd:", so "CardReader/getCmd:X:Y"
                    // gives Msg:X:Y with its inner ':' kept.
                    string original_strText = string.Format("Device:CardReader;Msg:{0};Time:{1};", msg.Substring(msgItems[0].Length + 1 + itemSetting[0].Length + 1), ConfigManager.iWorkIDAutoReSendSeconds);
                    return original_strText;
                }
                else if (string.Equals(itemSetting[0], "setCmd"))
                {
                    // setCmd sets type 6, which makes no SDK call.
                    m_lastSendType = 6;
                    string original_strText = string.Format("Device:CardReader;Time:{0};", ConfigManager.iWorkIDAutoReSendSeconds);
                    return original_strText;
                }
                else
                {
                    m_lastSendType = -1;
                    return null;
                }
            }
            else if (string.Equals(msgItems[0], "Main"))
            {
                // "cmd:Reboot" gives "Device:Main;Command:Reboot;". A command containing ':' keeps
                // only its first segment.
                string[] itemSetting = msgItems[1].Split(':');     //Main的通讯命令
                if (itemSetting == null || itemSetting.Length < 2) { return null; }
                if (string.Equals(itemSetting[0], "cmd"))
                {
                    m_lastSendType = 3;

                    string original_strText = string.Format("Device:Main;Command:{0};", itemSetting[1]);
                    return original_strText;
                }
                else
                {
                    m_lastSendType = -1;
                    return null;
                }
            }
            else
            { return null; }
        }

        //解析接收消息
        protected override string parse_receive(byte[] data, int size)
        {
            // The time is updated on every call, including empty or failed parses.
            m_lastReceiveTime = System.DateTime.Now;
            if (null != data && 0 != size)
            {
                string msg = System.Text.Encoding.UTF8.GetString(data, 0, size);
               
                // Text before the first "Device:" is dropped, and only the segment after it is
                // parsed; later segments in the same read are ignored.
                string[] msg_v1 = System.Text.RegularExpressions.Regex.Split(msg, "Device:", System.Text.RegularExpressions.RegexOptions.None);
                if (msg_v1.Length < 2) { System.Diagnostics.Trace.TraceError("DS_PiPad：消息解析失败（MSG={0}）", msg); return string.Empty; }
                // "CardReader;Msg:...;Serial:OK;" splits into "CardReader", "Msg:...", "Serial:OK"
                // and a trailing empty item.
                string[] msg_v2 = msg_v1[1].Split(';');
                if (msg_v2.Length < 3) { System.Diagnostics.Trace.TraceError("DS_PiPad：消息解析失败（MSG={0}）", msg); return string.Empty; }
                if (string.Equals(msg_v2[0], "CardReader"))         //pipad返回CardReader消息
                {
                    m_lastReceiveDevice = "CardReader";
                    // The message and serial parts are rejoined with ';' so DS_CardReader's parser
                    // sees its expected two-part form.
                    m_lastReceiveParse = DS_CardReader.ParseReceiveMsgText("CardReader", msg_v2[1] + ";" + msg_v2[2], out m_lastReceiveText);
                    if (m_lastReceiveText.Length > 0)
                    {
                        string[] msg_v3 = m_lastReceiveText.Split(';');
                        // For "CardID=...;Serial=ok", the serial value is compared
                        // case-insensitively after trimming, giving "已运行". The work-state event
                        // fires only when the text changes.
                        string[] currCardReaderSerial = msg_v3.Length > 1 ? msg_v3[1].Split('=') : new string[0];
                        if (currCardReaderSerial.Length > 1)
                        {
                            string connState = currCardReaderSerial[1].Trim().ToUpper().Equals("OK") ? "已运行" : "未运行";
                            if (!(connState.Equals(m_work_state)))
                            {
                                System.Diagnostics.Trace.TraceInformation("终端设备读卡器连接状态改变：状态由\"{0}\"变成\"{1}\";", m_work_state, connState);
                                m_work_state = connState;
                                DataExchangeService.TargiWorkStateChangeEvent(m_group, m_name, m_ip, connState);
                            }
                        }
                    }
                    return m_lastReceiveText;
                }
                //CardReader:Msg:ACFB00010001;Serial:OK;
                else //未知设备
                {
                    m_lastReceiveDevice = "Unknown";
                    m_lastReceiveParse = false;
                    m_lastReceiveText = string.Empty;
                    System.Diagnostics.Trace.TraceError("DS_PiPad：消息解析失败（MSG={0}）", msg);
                    return string.Empty;
                }
            }
            return string.Empty;
        }
        #endregion
        //每次接收数据结束调用
        protected override void end_receive()
        {
            try
            {
                // Answers only after a successful card-reader parse.
                if (string.Equals(m_lastReceiveDevice, "CardReader") && m_lastReceiveParse)
                {
                    string cmdText= DS_CardReader.strFormatCardReaderCmd("ACFCF0020001F3");
                    // format_sendMsg also sets m_lastSendType to 5 as a side effect, and wraps the
                    // command as "Device:CardReader;Msg:...;Time:N;".
                    string cmd =format_sendMsg(cmdText);
                    byte[] bt = System.Text.Encoding.UTF8.GetBytes(cmd);
                    // Written to the socket directly, bypassing SendData and its connection-state
                    // update.
                    m_skt.Send(bt);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }


        /// <summary>
        /// Called with the logged-in device's id and a native buffer. Buffers under 58 bytes are
        /// dropped with the parse flag cleared.
        /// </summary>
        public void CallbackFun(int device_id, IntPtr pBuf, int nSize)
        {
            m_lastReceiveTime = System.DateTime.Now;
            if (nSize < 58)
            {
                m_lastReceiveParse = false;
                return;
            }
            if (null == m_temp_bt || nSize != m_temp_bt.Length)
            {
                m_temp_bt = null;
                m_temp_bt = new byte[nSize];
            }
            Marshal.Copy(pBuf, m_temp_bt, 0, nSize);
            // Encoding.Default is the system's default code page, not the UTF-8 used on the socket
            // path.
            string msg = System.Text.Encoding.Default.GetString(m_temp_bt);
            Debug.WriteLine(System.DateTime.Now.ToShortTimeString() + ":\t" + msg);
            // Parts are split on ';' and the device name is the text after the first ':' of part
            // 0. For a CardReader the card part needs three ':' fields and the serial part two, or
            // the message is dropped.
            string[] msg_status_array = msg.Split(';');
            string[] device_item = msg_status_array[0].Split(':');
            if (device_item.Length < 2)
            {
                m_lastReceiveParse = false;
                return;
            }
            string currDevives = device_item[1];
            if (currDevives.Equals("CardReader"))
            {
                //读卡器响应数据类型
                //Device:CardReader;Msg:ACFB00010001;Serial:OK;
                if (msg_status_array.Length < 3)
                {
                    m_lastReceiveParse = false;
                    return;
                }
                string[] card_item = msg_status_array[1].Split(':');
                string[] serial_item = msg_status_array[2].Split(':');
                if (card_item.Length < 3 || serial_item.Length < 2)
                {
                    m_lastReceiveParse = false;
                    return;
                }
                string currCardID = card_item[2];
                string currSerial = serial_item[1];
                // Two fixed codes or a code under 28 characters count as empty, and the feedback
                // uses the configured resend interval. Otherwise the 20 characters from index 8
                // form the card id, and the feedback uses 10.
                if (currCardID.Equals("ACFB00010001") || currCardID.Equals("ACFB0001FF01") || currCardID.Length < 28)
                {
                    m_lastReceiveText2 = "CardID=EmptyCardID";
                    if (0 != PiPadAPI.NetCtr_ScreenFeadBack(device_id, 0, ConfigManager.iWorkIDAutoReSendSeconds))
                        System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送继续按固定间隔发送卡号命令失败---新版SDK调用");
                }
                else
                {
                    m_lastReceiveText2 = "CardID=" + currCardID.Substring(8, 20);
                    if (0 != PiPadAPI.NetCtr_ScreenFeadBack(device_id, 0, 10))
                        System.Diagnostics.Trace.TraceError(DataExchangeService.logHeader + "发送停止发送卡号命令失败---新版SDK调用");
                }
                // The text ends as "CardID=...;Serial=OK", and m_state becomes 1 whatever the
                // serial status.
                m_lastReceiveParse = true;
                m_lastReceiveText2 += ";Serial=" + currSerial;
                m_state = 1;
                string connState;
                if (currSerial.ToUpper().Equals("OK"))
                    connState = "已运行";//Pipad当前读卡器为OK认为是正常工作中
                else
                    connState = "未运行";
                if (!(connState.Equals(m_work_state)))
                {
                    System.Diagnostics.Trace.TraceInformation(DataExchangeService.logHeader + "读卡器连接状态改变：状态由\"{0}\"变成\"{1}\";", m_work_state, connState);
                    m_work_state = connState;
                }
                // Unlike the socket path, both events fire on every valid read even when the work
                // state is unchanged; invokeEvent then passes the text to subscribers.
                DataExchangeService.TargiConnectStateChangeEvent(m_group, m_name, m_ip, 1);//读到后说明连接上了不管读卡器的状态
                DataExchangeService.TargiWorkStateChangeEvent(m_group, m_name, m_ip, connState);//判断读卡器虚拟设备是否在线工作的状态
                invokeEvent(m_lastReceiveText2);  
            
            }
            else if (currDevives.Equals("OutsideScreen"))
            {
                // Reports connected and "已运行" without changing m_state or m_work_state.
                DataExchangeService.TargiConnectStateChangeEvent(m_group, m_name, m_ip, 1);//读到后说明连接上了
                DataExchangeService.TargiWorkStateChangeEvent(m_group, m_name, m_ip, "已运行");
            }
            else if(currDevives.Equals("NoCardReader")){
                // Marks the device connected; no work-state event is raised.
                m_state = 1;
                DataExchangeService.TargiConnectStateChangeEvent(m_group, m_name, m_ip, m_state);//读到后说明连接上了
                
            }
        }
    }
}
