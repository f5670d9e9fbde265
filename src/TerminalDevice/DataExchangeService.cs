/*
 * Keeps an in-memory registry of terminal devices indexed two ways: by IP in Dic_DSModelInfo, and
 * by group then name in Dic_DSModelGroups. Every read and write of both tables takes the shared
 * mLockObj. CreateTcpServer starts a thread that accepts incoming sockets, hands each to the
 * registered DSModel whose IP matches, and closes the rest. On the PiPadAPI path, connectAllDevice
 * logs in to every device and starts a loop that logs in again to any device that has been silent
 * for 60 seconds; when isOldVersion is true, a BackgroundWorker instead checks heartbeats and
 * opens short TCP connections to devices that need reconnecting. Groups must exist through
 * AddDSGroup before devices are added, and Close disposes every device and empties both tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BIMS_GlobalHelper.GHelper_NetBase;

namespace BIMS_HardwareDevice.TerminalDevice
{
    public class DataExchangeService
    {
        /// <summary>
        /// Per-IP record that mirrors a device's group, name, endpoint and last known state.
        /// RenameDSGroup and ModifyDSModel_Endpoint change these instances in place, so the record
        /// a caller holds follows those changes.
        /// </summary>
        public class DSModelInfo
        {
            public string _group = string.Empty;
            public string _name = string.Empty;
            public string _ip = string.Empty;
            public int _deviceType = 0;

            public int _port = 0;
            /// <summary>
            /// Copied from the device model's iState after an accepted connection, a login or a
            /// logout.
            /// </summary>
            public int _state = 0;
            public string _workState = string.Empty;
            /// <summary>
            /// Stays at DateTime.MaxValue until the first accepted connection or successful login,
            /// which set it to DateTime.Now.
            /// </summary>
            public DateTime _lastconnecttime = DateTime.MaxValue;

            public DSModelInfo()
            { }
            public DSModelInfo(string group, string name, string ip, int port, int deviceType = 0)
            {
                _group = group;
                _name = name;
                _ip = ip;
                _port = port;
                _deviceType = deviceType;
            }
        }

        //------------------------------------------------------------------------------------------------
        //服务端
        #region 服务端

        #region Member
        private static bool bInit = false;
        private static Socket socketWatch;
        private static Thread threadWatch;
        /// <summary>
        /// Guards both tables and the DSModel objects in them. The registry methods, the accept
        /// loop, the worker and the reconnect task all take it. Because Monitor locks are
        /// reentrant, methods that call GetDSModel or RemoveDSModel while already holding it do not
        /// deadlock.
        /// </summary>
        private static readonly object mLockObj = new object();
        #endregion

        #endregion

        #region 设备事件

        #region 状态变化
        public delegate void Proc_DSConnectStateChange(string groupName, string dsName, string dsIP, int dsState);
        public static event Proc_DSConnectStateChange Event_DSConnectStateChange;
        /// <summary>
        /// Lets callers raise the connect-state event without waiting. By contrast, WatchConnecting
        /// and the worker raise Event_DSConnectStateChange directly, so their handlers run on those
        /// threads while mLockObj is held.
        /// </summary>
        public static void TargiConnectStateChangeEvent(string groupName, string dsName, string dsIP, int dsState)
        {
            // With no subscribers, nothing is raised.
            if (null != Event_DSConnectStateChange)
            {
                // BeginInvoke runs the handlers on thread-pool threads, so the caller does not
                // wait. Async invoke needs exactly one target, so each handler is invoked alone.
                foreach (Proc_DSConnectStateChange handler in Event_DSConnectStateChange.GetInvocationList())
                    handler.BeginInvoke(groupName, dsName, dsIP, dsState, null, null);
            }
        }
        #endregion

        #region 状态变化
        public delegate void Proc_DSWorkStateChange(string groupName, string dsName, string dsIP, string dsState);
        public static event Proc_DSWorkStateChange Event_DSWorkStateChange;
        /// <summary>
        /// The work-state counterpart of TargiConnectStateChangeEvent, with the state passed as a
        /// string.
        /// </summary>
        public static void TargiWorkStateChangeEvent(string groupName, string dsName, string dsIP, string dsState)
        {
            if (null != Event_DSWorkStateChange)
            { 
                // This is async for the same reason as above, one handler at a time.
                foreach (Proc_DSWorkStateChange handler in Event_DSWorkStateChange.GetInvocationList())
                    handler.BeginInvoke(groupName, dsName, dsIP, dsState, null, null);
            }
        }
        #endregion

        #region 状态变化
        public delegate void Proc_DSRemove(string groupName, string dsName, string dsIP);
        /// <summary>
        /// Raised by RemoveDSModel before the device is disposed, synchronously and under mLockObj.
        /// </summary>
        public static event Proc_DSRemove Event_DSRemoving;
        /// <summary>
        /// Raised after the device has left its group table but before its IP record is removed, so
        /// during these handlers GetDSModel by IP logs a mismatch warning and returns null.
        /// </summary>
        public static event Proc_DSRemove Event_DSRemoved;
        #endregion

        #endregion

        //------------------------------------------------------------------------------------------------
        #region 设备数据处理

        /// <summary>
        /// 网络上所有已配置连接的设备IP的Key表
        /// </summary>
        public static Dictionary<string, DSModelInfo> Dic_DSModelInfo { get; private set; }

        /// <summary>
        /// 网络上所有已配置的设备分组表
        /// </summary>
        public static Dictionary<string, Dictionary<string, TerminalDevice.DeviceSockets.DSModel>> Dic_DSModelGroups { get; private set; }

        /// <summary>
        /// Creates the empty tables. The BackgroundWorker is built only if isOldVersion is true
        /// when the type initializes; StartConnectThread and StopConnectThread test the same flag
        /// before touching it.
        /// </summary>
        static DataExchangeService()
        {
            Dic_DSModelInfo = new Dictionary<string, DSModelInfo>();
            Dic_DSModelGroups = new Dictionary<string, Dictionary<string, TerminalDevice.DeviceSockets.DSModel>>();

            if (isOldVersion)
            {
                _deviceConnectWorker = new BackgroundWorker();
                _deviceConnectWorker.WorkerSupportsCancellation = true;
                _deviceConnectWorker.WorkerReportsProgress = true;
                _deviceConnectWorker.DoWork += _deviceConnect_DoWork;
                _deviceConnectWorker.ProgressChanged += _deviceConnect_ProgressChanged;
                _deviceConnectWorker.RunWorkerCompleted += _deviceConnect_RunWorkerCompleted;
            }
        }

        //创建一个数据交互服务
        public static int CreateTcpServer()
        {
            // Once listening has started, later calls return 0 without binding again.
            if (!bInit)
            {
                socketWatch = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // The listening address and port come from ConfigManager.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(BIMS_RuntimeObject.ConfigManager.IP_TerminalService), BIMS_RuntimeObject.ConfigManager.Port_TerminalService);
                try
                {
                    // Only a SocketException from Bind is handled: the socket is closed, the error
                    // traced and -1 returned. bInit stays false, so a later call can try again.
                    socketWatch.Bind(endpoint);
                }
                catch(SocketException ex)
                {
                    Trace.TraceError(ex.Message);
                    socketWatch.Close();
                    return -1;
                }
                // Up to 100 pending connections may queue before Accept takes them.
                socketWatch.Listen(100);

                bInit = true;

                //开启一个线程监听客户端的连接
                threadWatch = new Thread(WatchConnecting);
                // A background thread does not keep the process alive on exit.
                threadWatch.IsBackground = true;
                threadWatch.Start();

                return 0;
            }
            return 0;
        }

        //关闭数据交互服务
        public static void Close()
        {
            // The accept thread is stopped before the listening socket is closed.
            if (null != threadWatch)
            {
                threadWatch.Abort();
            }
            if (null != socketWatch)
            {
                socketWatch.Close();
            }

            // bInit is reset, so a later CreateTcpServer call listens again.
            bInit = false;
            // Disposing and clearing happen under the lock, so no registry call sees a
            // half-emptied table.
            lock (mLockObj)
            {
                if (null != Dic_DSModelGroups)
                {
                    // Each device's receive thread is stopped and its socket closed first.
                    foreach (Dictionary<string, TerminalDevice.DeviceSockets.DSModel> dicGroup in Dic_DSModelGroups.Values)
                        foreach (TerminalDevice.DeviceSockets.DSModel dsModel in dicGroup.Values) { dsModel.Dispose(); }
                    Dic_DSModelGroups.Clear();
                }
                if (null != Dic_DSModelInfo)
                {
                    Dic_DSModelInfo.Clear();
                }
            }
        }

        //根据ip地址返回终端设备通信Model
        public static TerminalDevice.DeviceSockets.DSModel GetDSModel(string dsIP)
        {
            // Resolves the IP to its record, then looks up the record's group and name. It returns
            // null for an unknown IP, and traces a warning and returns null when the two tables
            // disagree.
            lock (mLockObj)
            {
                if (!Dic_DSModelInfo.ContainsKey(dsIP))
                {
                    return null;
                }
                DSModelInfo modeinfo = Dic_DSModelInfo[dsIP];
                if (!Dic_DSModelGroups.ContainsKey(modeinfo._group))
                {
                    Trace.TraceWarning("DataExchangeService：Dic_DSModelInfo和Dic_DSModelGroups中信息不匹配（设备IP和设备组）");
                    return null;
                }
                Dictionary<string, TerminalDevice.DeviceSockets.DSModel> dicGroup = Dic_DSModelGroups[modeinfo._group];

                if (!dicGroup.ContainsKey(modeinfo._name))
                {
                    Trace.TraceWarning("DataExchangeService：Dic_DSModelInfo和Dic_DSModelGroups中信息不匹配（设备IP和设备名）");
                    return null;
                }
                return dicGroup[modeinfo._name];
            }
        }

        //根据设备分组名+设备名返回终端设备通信Model
        public static TerminalDevice.DeviceSockets.DSModel GetDSModel(string groupName, string dsName)
        {
            // Returns null without a warning when either the group or the name is missing.
            lock (mLockObj)
            {
                if (!Dic_DSModelGroups.ContainsKey(groupName))
                {
                    return null;
                }
                Dictionary<string, TerminalDevice.DeviceSockets.DSModel> dicGroup = Dic_DSModelGroups[groupName];
                if (!dicGroup.ContainsKey(dsName))
                {
                    return null;
                }
                return dicGroup[dsName];
            }
        }

        //向指定的组内添加终端设备
        public static bool AddDSModel(string groupName, string dsName, string dsIP, int dsPort, int dsType = 0)
        {
            lock (mLockObj)
            {
                // The IP must be unique across all groups, the group must already exist
                // through AddDSGroup, and the name must be new within the group.
                if (Dic_DSModelInfo.ContainsKey(dsIP))
                {
                    Trace.TraceWarning("添加终端设备失败：设备(IP={0})重复", dsIP);
                    return false;
                }
                if (!Dic_DSModelGroups.ContainsKey(groupName))
                {
                    Trace.TraceWarning("添加终端设备失败：指定的设备组(NAME={0})不存在", groupName);
                    return false;
                }
                if (Dic_DSModelGroups[groupName].ContainsKey(dsName))
                {
                    Trace.TraceWarning("添加终端设备失败：设备(NAME={0})重复", dsName);
                    return false;
                }

                // The device type is set on the model after creation and is also kept in its IP
                // record.
                TerminalDevice.DeviceSockets.DSModel dsModel = TerminalDevice.DeviceSockets.DSModel.CreateInstance(groupName, dsName, dsIP, dsPort);
                dsModel.iDevicesType = dsType;

                if(!Dic_DSModelGroups[groupName].ContainsKey(dsName))
                    Dic_DSModelGroups[groupName].Add(dsName, dsModel);

                if(!Dic_DSModelInfo.ContainsKey(dsIP))
                    Dic_DSModelInfo.Add(dsIP, new DSModelInfo(groupName, dsName, dsIP, dsPort, dsType));

                return true;
            }
        }

        //修改设备的终端IP和端口
        public static bool ModifyDSModel_Endpoint(string dsIP_old, string dsIP, int dsPort)
        {
            lock (mLockObj)
            {
                if (!Dic_DSModelInfo.ContainsKey(dsIP_old))
                {
                    Trace.TraceWarning("修改终端设备失败：设备(IP={0})不存在", dsIP_old);
                    return false;
                }
                if (Dic_DSModelInfo.ContainsKey(dsIP))
                {
                    Trace.TraceWarning("修改终端设备失败：设备(IP={0})重复", dsIP);
                    return false;
                }

                DSModelInfo modelinfo_old = Dic_DSModelInfo[dsIP_old];
                // Indexes both tables directly, so this relies on the IP record's group and name
                // being present in Dic_DSModelGroups.
                TerminalDevice.DeviceSockets.DSModel dsModel = Dic_DSModelGroups[modelinfo_old._group][modelinfo_old._name];

                //重新创建设备的模型
                dsModel.UpdateEndpoint(dsIP, dsPort);

                modelinfo_old._ip = dsIP;
                modelinfo_old._port = dsPort;

                Dic_DSModelInfo.Add(dsIP, modelinfo_old);
                Dic_DSModelInfo.Remove(dsIP_old);

                return true;
            }
        }

        //移除指定的终端设备
        public static bool RemoveDSModel(string dsIP)
        {
            // Steps run in a fixed order: the Removing event, Dispose, removal from the group, the
            // Removed event, then removal of the IP record. Handlers run on this thread with the
            // lock held.
            lock (mLockObj)
            {
                if (!Dic_DSModelInfo.ContainsKey(dsIP))
                {
                    Trace.TraceWarning("移除终端设备失败：设备(IP={0})不存在", dsIP);
                    return false;
                }

                DSModelInfo modelinfo = Dic_DSModelInfo[dsIP];
                TerminalDevice.DeviceSockets.DSModel dsModel = Dic_DSModelGroups[modelinfo._group][modelinfo._name];

                //发出正将移除警报
                if (null != Event_DSRemoving)
                {
                    Event_DSRemoving(modelinfo._group, modelinfo._name, modelinfo._ip);
                }

                //清空设备资源
                dsModel.Dispose();

                //清空引用表
                Dic_DSModelGroups[modelinfo._group].Remove(modelinfo._name);

                //发出已经移除警报
                if (null != Event_DSRemoved)
                {
                    Event_DSRemoved(modelinfo._group, modelinfo._name, modelinfo._ip);
                }

                Dic_DSModelInfo.Remove(dsIP);

                return true;
            }
        }

        //向内存模型中添加终端设备分组
        public static bool AddDSGroup(string groupName)
        {
            // An empty group must exist before AddDSModel can place a device in it.
            lock (mLockObj)
            {
                if (Dic_DSModelGroups.ContainsKey(groupName))
                {
                    Trace.TraceWarning("添加终端设备组失败：设备组（NAME={0}）重复", groupName);
                    return false;
                }
                Dic_DSModelGroups.Add(groupName, new Dictionary<string, TerminalDevice.DeviceSockets.DSModel>());
                return true;
            }
        }

        //修改终端设备分组名称
        public static bool RenameDSGroup(string name_old, string name_new)
        {
            // Re-keys the inner dictionary under the new name. It then updates each model's
            // strGroupName and every IP record that pointed at the old name, so both tables still
            // agree.
            lock (mLockObj)
            {
                if (!Dic_DSModelGroups.ContainsKey(name_old))
                {
                    Trace.TraceWarning("修改终端设备组失败：设备组（NAME={0}）不存在", name_old);
                    return false;
                }
                if (Dic_DSModelGroups.ContainsKey(name_new))
                {
                    Trace.TraceWarning("修改终端设备组失败：设备组（NAME={0}）重复", name_new);
                    return false;
                }
                Dic_DSModelGroups.Add(name_new, Dic_DSModelGroups[name_old]);
                Dic_DSModelGroups.Remove(name_old);
                foreach (TerminalDevice.DeviceSockets.DSModel dsModel in Dic_DSModelGroups[name_new].Values) { dsModel.strGroupName = name_new; }
                foreach (DSModelInfo modelinfo in Dic_DSModelInfo.Values)
                {
                    if (modelinfo._group == name_old) { modelinfo._group = name_new; }
                }
                return true;
            }
        }

        //移除终端设备分组
        public static bool RemoveDSGroup(string groupName)
        {
            lock (mLockObj)
            {
                if (!Dic_DSModelGroups.ContainsKey(groupName))
                {
                    Trace.TraceWarning("移除终端设备组失败：设备组（NAME={0}）不存在", groupName);
                    return false;
                }
                // Iterates over a copy because RemoveDSModel deletes entries from Dic_DSModelInfo,
                // which would invalidate an enumerator over the live values. RemoveDSModel's own
                // lock re-enters the one held here.
                foreach (DSModelInfo modelinfo in new List<DSModelInfo>(Dic_DSModelInfo.Values))
                {
                    if (modelinfo._group == groupName) { RemoveDSModel(modelinfo._ip); }
                }
                Dic_DSModelGroups.Remove(groupName);
                return true;
            }
        }

        #endregion

        //------------------------------------------------------------------------------------------------
        #region

        private static BackgroundWorker _deviceConnectWorker = null;

        /// <summary>
        /// 启动设备连接线程
        /// </summary>
        /// <returns></returns>
        public static bool StartConnectThread()
        {
            // When isOldVersion is false, no worker was created, and the call reports success
            // without starting anything.
            if (!isOldVersion)
                return true;

            // A worker that is already running counts as started.
            if (_deviceConnectWorker.IsBusy)
            {
                return true;
            }
            try
            {
                _deviceConnectWorker.RunWorkerAsync();

                return true;
            }
            catch(Exception ex)
            {
                Trace.TraceError(ex.ToString());

                return false;
            }
        }

        //暂停设备连接线程
        public static void StopConnectThread()
        {
            if (!isOldVersion)
                return;

            // CancelAsync only requests a stop; DoWork notices CancellationPending at the start of
            // its next pass, after that pass's connect attempts and its 100 ms pause.
            if (!_deviceConnectWorker.IsBusy)
            {
            }
            else
            {
                _deviceConnectWorker.CancelAsync();
            }
        }

        //=================================================================

        #region 数据交互服务

        //监听客户端请求的方法
        private static void WatchConnecting()
        {
            while (true)  //持续不断的监听
            {
                try
                {
                    // Blocks until a client connects.
                    Socket SocketConnect = socketWatch.Accept();

                    IPEndPoint endpoint = (IPEndPoint)SocketConnect.RemoteEndPoint;
                    // A connection is matched to a device by remote IP only; its source port is
                    // ignored.
                    string ip = endpoint.Address.ToString();

                    lock (mLockObj)
                    {
                        if (Dic_DSModelInfo.ContainsKey(ip))
                        {
                            // Set to connected, then overwritten from the model's own state once
                            // the socket has been handed over.
                            Dic_DSModelInfo[ip]._state = 1;

                            DSModelInfo modelinfo = Dic_DSModelInfo[ip];
                            Dictionary<string, TerminalDevice.DeviceSockets.DSModel> dicGroup = Dic_DSModelGroups[modelinfo._group];
                            TerminalDevice.DeviceSockets.DSModel dsModel = dicGroup[modelinfo._name];
                        
                            // The socket is attached and the receive thread started before the
                            // command below is sent, so a reply can be read.
                            dsModel.UpdateSocket(SocketConnect);
                            dsModel.StartReceiveThread();

                            // A fixed command, built by DS_CardReader.strFormatCardReaderCmd, is
                            // sent on every accepted connection.
                            dsModel.SendData(TerminalDevice.DeviceSockets.DS_CardReader.strFormatCardReaderCmd("ACFCF0020000F2"));

                            modelinfo._state = dsModel.iState;
                            modelinfo._workState = dsModel.iWorkState;

                            modelinfo._lastconnecttime = DateTime.Now;

                            if (null != Event_DSConnectStateChange)
                            {
                                // Raised synchronously on the accept thread while mLockObj is
                                // held.
                                Event_DSConnectStateChange(modelinfo._group, modelinfo._name, modelinfo._ip, modelinfo._state);
                            }
                        }
                        else
                        {
                            // Connections from IPs that are not registered are closed at once.
                            SocketConnect.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure with one connection is logged, and the next one is accepted;
                    // Close ends this thread with Abort.
                    Trace.TraceError(ex.ToString());
                }
            }
        }


        #endregion


        #region
        //连接设备

        private static void _deviceConnect_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass collects, under the lock, the endpoints of devices that are not in state 1
            // or that fail BeatCheck. It then releases the lock and opens a short TCP connection
            // to each, so registry calls are not blocked while the connects run.
            List<IPEndPoint> lstIPEp_connect = new List<IPEndPoint>();

            while (true)
            {
                if (_deviceConnectWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                lstIPEp_connect.Clear();
                lock (mLockObj)
                {
                    foreach (KeyValuePair<string, Dictionary<string, TerminalDevice.DeviceSockets.DSModel>> dic_device in Dic_DSModelGroups)
                    {
                        foreach (TerminalDevice.DeviceSockets.DSModel dm in dic_device.Value.Values)
                        {
                            if (dm.iState == 1)
                            {
                                if (!dm.BeatCheck())
                                {
                                    if (null != Event_DSConnectStateChange)
                                    {
                                        // Reports dm.iState as it stands after the failed
                                        // BeatCheck.
                                        Event_DSConnectStateChange(dic_device.Key, dm.strName, dm.strIP, dm.iState);
                                    }
                                    lstIPEp_connect.Add(new IPEndPoint(IPAddress.Parse(dm.strIP), dm.iPort));
                                }
                            }
                            else
                            {
                                lstIPEp_connect.Add(new IPEndPoint(IPAddress.Parse(dm.strIP), dm.iPort));
                            }
                        }
                    }
                }

                TcpClient tcpClient = null;
                foreach (IPEndPoint ipep in lstIPEp_connect)
                {
                    try
                    {
                        //终端定时复位之后有可能造成连接断开，来不及响应
                        tcpClient = new TcpClient(ipep.Address.ToString(), ipep.Port);
                        // Nothing is sent over this client and it is closed right away; a refused
                        // or timed-out connect is only traced.
                        tcpClient.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError(ex.ToString());
                    }
                }

                // Passes repeat every 100 ms plus the time spent connecting.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// No progress is ever reported, so this handler stays empty.
        /// </summary>
        private static void _deviceConnect_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs once DoWork returns, after cancellation has been requested.
        /// </summary>
        private static void _deviceConnect_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Trace.TraceInformation("DataExchangeService：设备连接线程已终止");
        }
        #endregion

        #endregion

        //-----------------------------------------------------------------------------------
        #region 树莓派

        public static bool isOldVersion
        {
            // Read from ConfigManager on every access. A PiPadSDKVersionFlag of 0 selects the
            // BackgroundWorker path; any other value disables it.
            get { return BIMS_RuntimeObject.ConfigManager.PiPadSDKVersionFlag == 0; }
        }

        /// <summary>
        /// Hold the last text and phone number sent by setPipadOutSideScreenStaticText.
        /// </summary>
        static public string mPipadOutsideScreenADText = "";
        static public string mPipadOutsideScreenMonitorPhone = "";
        /// <summary>
        /// Truncated to int when passed to NetCtr_ScreenTextAndTel; 100 is sent as 100.
        /// </summary>
        static public double mPipadOutsideScreenADTextHideSeconds = 100;
        static public int mPipadOutsideScreenShowType = 0;//0-等待排号；1-通道状态
        static public string logHeader = "终端设备-树莓派设备<by DEV>";

        /// <summary>
        /// 初始化树莓派SDK
        /// </summary>
        public static void initPipadSDK()
        {
            try
            {
                // A nonzero result is traced as a failed init; exceptions are traced and not
                // rethrown.
                if (PiPadAPI.NetCtr_init() != 0)
                    Trace.TraceError(logHeader + "初始化SDK失败");
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// 树莓派外屏：设置背景图片
        /// </summary>
        /// <param name="img_path"></param>
        /// <param name="is_bg_or_photo">0-背景格栅；1-照片</param>
        public static void setPipadOutSideScreenBackgroundImage(string img_path, int is_bg_or_photo = 0)
        {
            // Sends to each registered device whose IP record has _deviceType 1 and whose model
            // holds a positive iDevicesID from NetCtr_Login, with forward slashes in the path
            // turned into backslashes. The try surrounds the whole loop, so an exception ends the
            // broadcast for the devices not yet reached.
            try
            {
                // The loop holds mLockObj, so a concurrent add or remove waits for it.
                lock (mLockObj)
                foreach (var di in Dic_DSModelInfo)
                {
                    // GetDSModel takes mLockObj again, which the reentrant lock allows.
                    BIMS_HardwareDevice.TerminalDevice.DeviceSockets.DSModel dsModel = GetDSModel(di.Key);

                    if (null != dsModel && -1 != dsModel.iDevicesID && dsModel.iDevicesID>0)
                        if(di.Value._deviceType==1)
                            PiPadAPI.NetCtr_ScreenUpdateBackground(dsModel.iDevicesID, img_path.Replace("/", "\\"), is_bg_or_photo);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(logHeader + "发送图片失败：\n" + ex.ToString());
            }
        }

        /// <summary>
        /// 树莓派外屏：更新文本
        /// </summary>
        /// <param name="adTxt"></param>
        public static void setPipadOutSideScreenStaticText(string adTxt, string monitor_tel)
        {
            // The text and phone number are stored even if no device receives them. The display
            // mode sent with them comes from mPipadOutsideScreenShowType.
            mPipadOutsideScreenADText = adTxt;
            mPipadOutsideScreenMonitorPhone = monitor_tel;
            try
            {
                lock (mLockObj)
                foreach (var di in Dic_DSModelInfo)
                {
                    BIMS_HardwareDevice.TerminalDevice.DeviceSockets.DSModel dsModel = GetDSModel(di.Key);

                    if (null != dsModel && -1 != dsModel.iDevicesID && dsModel.iDevicesID > 0)
                        if (di.Value._deviceType == 1)
                            if (0 != PiPadAPI.NetCtr_ScreenTextAndTel(dsModel.iDevicesID, mPipadOutsideScreenShowType, monitor_tel, adTxt, (int)mPipadOutsideScreenADTextHideSeconds))
                            {
                                Trace.TraceError(logHeader + "发送广告文字失败");
                            }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(logHeader + "发送广告文字失败：\n" + ex.ToString());
            }
        }

        /// <summary>
        /// 树莓派外屏：播放视频
        /// </summary>
        /// <param name="video_path"></param>
        public static void sendPipadOutSideScreenVideoFile(string video_path)
        {
            // Uses the same device filter as the background-image broadcast. A nonzero result from
            // one device is traced, and the loop goes on to the next.
            try
            {
                lock (mLockObj)
                foreach (var di in Dic_DSModelInfo)
                {
                    BIMS_HardwareDevice.TerminalDevice.DeviceSockets.DSModel dsModel = GetDSModel(di.Key);

                    if (null != dsModel && -1 != dsModel.iDevicesID && dsModel.iDevicesID > 0)
                        if (di.Value._deviceType == 1)
                            if (0 != PiPadAPI.NetCtr_ScreenSendVideo(dsModel.iDevicesID, video_path.Replace("/", "\\")))
                            {
                                Trace.TraceError(logHeader + "发送视频文件失败");
                            }        
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(logHeader + "发送视频文件" + ex.ToString());
            }
        }

        /// <summary>
        /// 开始自动重连线程
        /// </summary>
        public static void StartAutoReconnectThread()
        {
            // Each call starts its own loop that never exits.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    lock (mLockObj)
                    {
                        foreach (KeyValuePair<string, Dictionary<string, TerminalDevice.DeviceSockets.DSModel>> dic_device in Dic_DSModelGroups)
                        {
                            foreach (TerminalDevice.DeviceSockets.DSModel dm in dic_device.Value.Values)
                            {
                                // A device silent for 60 seconds or more is logged out if it holds
                                // an ID, logged in again, and its timestamp reset. With passes
                                // every 5 seconds, a device last heard at t=0 is reconnected at
                                // the first pass at or after t=60, and not again before 60 seconds
                                // after that.
                                if (DateTime.Now.Subtract(dm.m_lastReceiveTime).TotalSeconds >= 60)
                                {
                                    if (dm.iDevicesID >= 0)
                                    {
                                        on_disconnect(dm);
                                    }

                                    on_connect(dm);
                                    dm.m_lastReceiveTime = DateTime.Now;
                                }
                            }
                        }
                    }

                    // The 5-second wait happens outside the lock.
                    Thread.Sleep(5000);//重连间隔
                }
            });
        }

        /// <summary>
        /// 设备连接初始化
        /// </summary>
        public static void connectAllDevice()
        {
            // Logs every device out and in while holding the lock, so registry calls wait until
            // all pings and logins are done. Then the reconnect loop is started.
            lock (mLockObj)
            {
                foreach (KeyValuePair<string, Dictionary<string, TerminalDevice.DeviceSockets.DSModel>> dic_device in Dic_DSModelGroups)
                {
                    foreach (TerminalDevice.DeviceSockets.DSModel dm in dic_device.Value.Values)
                    {
                        if (dm.iDevicesID >= 0)
                        {
                            on_disconnect(dm);
                        }

                        on_connect(dm);
                    }
                }
            }

            StartAutoReconnectThread();
        }

        /// <summary>
        /// Takes the lock around on_connect so it cannot overlap the reconnect loop or a registry
        /// change.
        /// </summary>
        public static void connectOneDevice(TerminalDevice.DeviceSockets.DSModel ds)
        {
            lock (mLockObj)
            {
                on_connect(ds);
            }
        }

        /// <summary>
        /// Takes the lock around on_disconnect for the same reason.
        /// </summary>
        public static void disConnectOneDevice(TerminalDevice.DeviceSockets.DSModel ds)
        {
            lock (mLockObj)
            {
                on_disconnect(ds);
            }
        }

        private static void on_connect(TerminalDevice.DeviceSockets.DSModel ds)
        {
            // Acts only when the device is not logged in, which means a negative ID.
            if (ds.iDevicesID < 0)
            {// 没连接状态，重试连接
                try
                {
                    // The device must answer NetBaseHelper.PingIP, called with 120, before a login
                    // is tried. If it does not, the ID is left unchanged.
                    if (!NetBaseHelper.PingIP(ds.strIP, 120))
                    {
                        Trace.TraceError(logHeader + "ip=" + ds.strIP + "尝试Ping失败;");
                        return;
                    }
                    // A positive result is the device's session ID and refreshes its IP record;
                    // any other result is traced as a failed login.
                    ds.iDevicesID = PiPadAPI.NetCtr_Login(ds.strIP, ds.iPort, null, null);
                    if (ds.iDevicesID > 0)
                    {
                        if (Dic_DSModelInfo.ContainsKey(ds.strIP))
                        {
                            DSModelInfo modelinfo = Dic_DSModelInfo[ds.strIP];
                            modelinfo._state = ds.iState;
                            modelinfo._workState = ds.iWorkState;

                            modelinfo._lastconnecttime = DateTime.Now;
                        }

                        Trace.TraceInformation(logHeader + "ip=" + ds.strIP + "重连成功");
                    }
                    else
                    {
                        Trace.TraceError(logHeader + "ip=" + ds.strIP + "登陆失败;");
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(logHeader + "ip=" + ds.strIP + "登陆异常;" + ex.ToString());
                }
            }
        }

        private static void on_disconnect(TerminalDevice.DeviceSockets.DSModel ds)
        {
            // Only a positive ID is logged out. Resetting it to -1 lets on_connect try again; if
            // NetCtr_logout throws, the ID keeps its value and the exception is traced.
            if (ds.iDevicesID > 0)
            {// 可能出现假连接状态，需要先断开
                try
                {
                    Trace.TraceError(logHeader + "ip=" + ds.strIP + "主动断开>>");
                    PiPadAPI.NetCtr_logout(ds.iDevicesID);
                    ds.iDevicesID = -1;
                    if(Dic_DSModelInfo.ContainsKey(ds.strIP))
                    {
                        DSModelInfo modelinfo = Dic_DSModelInfo[ds.strIP];
                        modelinfo._state = ds.iState;
                        modelinfo._workState = ds.iWorkState;
                    }
                    Trace.TraceError(logHeader + "ip=" + ds.strIP + "主动断开||");
                }
                catch (Exception ex)
                {
                    Trace.TraceError(logHeader + "ip=" + ds.strIP + "断开连接异常;" + ex.ToString());
                }
            }
        }

        #endregion
    }
}
