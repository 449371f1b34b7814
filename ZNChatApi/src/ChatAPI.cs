/*
 * Declares the P/Invoke surface of the native chat library. It defines cdecl delegate types for
 * the library's callbacks, wrappers for registering them and for logging in, and direct imports
 * for sending messages and files. Each wrapper first passes its delegate through Keep, which
 * stores it in a static dictionary keyed by delegate type, and then hands it to the private native
 * entry point. Holding the delegate there keeps it reachable, so the garbage collector can't
 * reclaim it while native code may still call through the marshalled function pointer. Registering
 * another delegate of the same type replaces the stored one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ZNChatApi
{
    /// <summary>
    /// c++ to c#：原生聊天库（libznchat）的导出函数与回调类型
    /// </summary>
    public static class ChatAPI
    {
        /// <summary>
        /// This is the library name without prefix or extension. The runtime adds the platform's
        /// usual prefix and suffix when it probes for the file.
        /// </summary>
        private const string Dll = "znchat";

        /// <summary>
        /// With Cdecl, the function pointer the marshaller creates uses the calling convention the
        /// native side calls with. Without it, the default on 32-bit Windows would be stdcall and
        /// the stack would be left unbalanced.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void NetEventCallBack(int net_event);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LoginCallBack(int bok, IntPtr des);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void RecvMsgCallBack(IntPtr des);
        /// <summary>
        /// Text arrives as raw IntPtr pointers that the handler must decode itself, because the
        /// marshaller does no string conversion for these parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SendMsgCallBack(IntPtr to_id, IntPtr msg_type, int is_send_ok, int msg_id, IntPtr send_time);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SendFilePercentCallBack(double percent, int msg_id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void RecvFilePercentCallBack(double percent, IntPtr file_id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void RecvFileEndCallBack(IntPtr file_id, int result_code);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateOnlineStateCallBack(IntPtr des);

        /// <summary>
        /// 原生库保存每类回调的最新指针，委托须在被替换前保持可达
        /// </summary>
        private static readonly Dictionary<Type, Delegate> callbacks = new Dictionary<Type, Delegate>();

        /// <summary>
        /// Because entries are keyed by typeof(T), only one delegate per callback type is held. For
        /// example, a second LoginToChatServer call replaces the earlier LoginCallBack. The lock
        /// guards the dictionary against registrations from several threads at once.
        /// </summary>
        private static T Keep<T>(T callback) where T : Delegate
        {
            lock (callbacks) callbacks[typeof(T)] = callback;
            return callback;
        }

        public static void RegisterOnNetEvent(NetEventCallBack cb) { NativeRegisterOnNetEvent(Keep(cb)); }
        public static void RegisterOnRecvMsg(RecvMsgCallBack cb) { NativeRegisterOnRecvMsg(Keep(cb)); }
        public static void RegisterOnSendMsgCb(SendMsgCallBack cb) { NativeRegisterOnSendMsgCb(Keep(cb)); }
        public static void RegisterOnSendFilePercent(SendFilePercentCallBack cb) { NativeRegisterOnSendFilePercent(Keep(cb)); }
        public static void RegisterOnRecvFilePercent(RecvFilePercentCallBack cb) { NativeRegisterOnRecvFilePercent(Keep(cb)); }
        public static void RegisterOnRecvFileEnd(RecvFileEndCallBack cb) { NativeRegisterOnRecvFileEnd(Keep(cb)); }
        public static void RegisterOnUpdateOnlineState(UpdateOnlineStateCallBack cb) { NativeRegisterOnUpdateOnlineState(Keep(cb)); }
        public static void LoginToChatServer(IntPtr id, LoginCallBack cb) { NativeLoginToChatServer(id, Keep(cb)); }

        /// <summary>
        /// These natives are private and reached only through the wrappers above, so no delegate
        /// reaches native code without first passing through Keep.
        /// </summary>
        [DllImport(Dll, EntryPoint = "RegisterOnNetEvent", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnNetEvent(NetEventCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnRecvMsg", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnRecvMsg(RecvMsgCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnSendMsgCb", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnSendMsgCb(SendMsgCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnSendFilePercent", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnSendFilePercent(SendFilePercentCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnRecvFilePercent", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnRecvFilePercent(RecvFilePercentCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnRecvFileEnd", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnRecvFileEnd(RecvFileEndCallBack cb);
        [DllImport(Dll, EntryPoint = "RegisterOnUpdateOnlineState", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeRegisterOnUpdateOnlineState(UpdateOnlineStateCallBack cb);
        [DllImport(Dll, EntryPoint = "LoginToChatServer", CallingConvention = CallingConvention.Cdecl)] private static extern void NativeLoginToChatServer(IntPtr id, LoginCallBack cb);

        /// <summary>
        /// These imports take only pointers and integers and no delegates, so they need no Keep and
        /// are exposed directly.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void IniUserInfosForOnlineState(IntPtr infos);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SendMsg(IntPtr msg_content, IntPtr to_id, int msg_id);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SendQuiver(IntPtr to_id, int msg_id);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void SendFile(IntPtr local_path, IntPtr to_id, int msg_id);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RecvFile(IntPtr local_dir, IntPtr server_json_str, IntPtr file_id);
    }
}
