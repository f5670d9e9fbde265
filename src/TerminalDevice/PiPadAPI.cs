/*
 * Exposes a native library's terminal-screen functions to managed code through P/Invoke. Every
 * imported function uses the Cdecl calling convention, while the callback delegate type is
 * declared StdCall. NetCtr_init and NetCtr_Login take no device_id. Every other call, including
 * setCallBack and NetCtr_logout, is addressed by an int device_id, and most return an int.
 */
using System;
using System.Runtime.InteropServices;

namespace BIMS_HardwareDevice.TerminalDevice
{
    /// <summary>
    /// The class holds only a constant, extern declarations and a delegate type, so it keeps no
    /// state of its own.
    /// </summary>
    public class PiPadAPI
    {

        /// <summary>
        /// Every DllImport in the class names this constant, so renaming or moving the native
        /// library means changing only this value. The runtime resolves the file through the normal
        /// DLL search when one of these functions is first called.
        /// </summary>
        public const string dll = "MyDll.dll";

        //网络设备初始化
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_init();

        //登录
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_Login(string device_ip,int device_port,
         string name=null, //null:标准协议,否则为扩展协议
         string password=null);

        //显示终端机的连接情况
        [DllImport(dll, SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static void NetCtr_show_connect(int device_id, IntPtr pBuf,ref int nSize);

        //显示窗口（轮换显示）
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenPrint(int device_id,string send_msg,
            int show_days, //第一第二行通知显示多少天
            int show_hours,//通知显示多上小时
            int show_minutes);//通知显示多少分钟

        //图片发送接口
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenUpdateBackground(int device_id,string pic_path,
            int is_bg_or_photo=0 //是不是背景图
            );

        
        //考核结果界面
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenUpdateAssessResult(int device_id,
            int last_score,  //上次分数（考核前分数）
            int this_score,  //本次考核分数
            int mode=0 //模式，1：进门考核界面，0：出门界面
            );

        //工作交接图片插入
        //可以根据设备连接状况，在线播报文字语音
        //需要先调用NetCtr_ScreenUpdateBackground函数
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenWorker_in(int device_id,string work_name,string work_date);


       //语音播报（设备需要支持语音配置文件）
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr__ScreenPlayVoice(int device_id,string voice_content);
        
        //语音音频播放（10级蜂鸣器音频）
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenSelectVoice(int device_id, int file_type = 1);

        //工单切换接口
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenWorker(int device_id,int widget_type,
            string work_id,//工单编号
            string work_position, //工单位置
            string monitor_tel, //监护人电话
            int star_level//星星等级
            );

        //选择显示屏文字播报或者话筒播报
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenTextAndTel(int device_id ,int widget_type, string monitor_tel,string adtxt,
            int show_seconds_from_now = 100);
        
        //发送视频
        [DllImport(dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenSendVideo(int device_id, string video_path);
       
        //恢复
        [DllImport(dll,  CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenReStart(int device_id);

        //设置是否每次刷卡后提示考核
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenFeadBack(int device_id,
            int is_send = 0, //是否开启
            int send_duration=10);//刷卡后可以考核时间，默认10秒
        
        //启动搜寻卡
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static int NetCtr_ScreenSearchCard(int device_id);


        //登出
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static void NetCtr_logout(int device_id);

        //直接应答方式（3B 应答模式）
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void NetCtl_Callback(int device_id, IntPtr pBuf, int nSize);

        /// <summary>
        /// Registers a managed delegate that the native side calls with a device id, a buffer
        /// pointer and a size. Only a function pointer crosses into native code, so the caller must
        /// keep the delegate instance referenced for as long as the library may call it. If it is
        /// garbage-collected, later native calls reach a freed thunk. The delegate's StdCall
        /// convention governs the callback, while this registration call itself uses Cdecl.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl)]
        public extern static void setCallBack(int device_id, NetCtl_Callback callback);
    }
}
