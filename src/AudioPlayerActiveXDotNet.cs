/*
 * Declares the COM interop layer for an ActiveX audio player control, so that .NET code can create
 * the control, drive its connection, live and playback calls, and receive its two events. Calls go
 * from the interfaces to the extern methods of AudioPlayerActiveXImplClass, and the runtime
 * forwards each one to the COM object. Writing new AudioPlayerActiveXImpl() creates that class
 * through the CoClass attribute. Events travel the other way: the control calls
 * IAudioPlayerActiveXEvents on IAudioPlayerActiveXEvents_SinkHelper, which passes each call to the
 * delegate held in its matching field.
 */
namespace VideoOS.RemoteViewer.AudioPlayerActiveXDotNet
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    /// <summary>
    /// This is a pure dispinterface, so the control raises its events through IDispatch::Invoke by
    /// DispId. Ids 1 and 2 must match the control's event ids, while the method names and their
    /// order carry no weight.
    /// </summary>
    [ComImport, Guid("E7DDC1E3-B65E-4534-8799-BEA63D8C8F5F"), TypeLibType(TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAudioPlayerActiveXEvents
    {
        [DispId(1)]
        void OnConnectionAttemptCompleted([In] bool bConnectionSuccessful);
        [DispId(2)]
        void OnConnectionLost();
    }

    /// <summary>
    /// With no InterfaceType attribute the interface is treated as dual, so .NET calls go through
    /// its vtable. The members must stay in this order, and adding, removing or reordering one
    /// shifts every later slot. Its GUID is shared with AudioPlayerActiveXImpl, so both name the
    /// same COM interface.
    /// </summary>
    [ComImport, Guid("C1037173-964F-49C9-9F35-CC8A4EA4576F"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
    public interface IAudioPlayerActiveXImpl
    {
        [DispId(1)]
        void Init();
        [DispId(2)]
        void Reset();
        [DispId(3)]
        void Close();
        /// <summary>
        /// A C# long is 64-bit, so llRenderParam, like llWaitTimeMS further down, crosses as a
        /// 64-bit integer, and nRenderType as a 16-bit signed short.
        /// </summary>
        [DispId(4)]
        bool SetPreferredAudioRender([In] short nRenderType, [In] long llRenderParam);
        [DispId(5)]
        bool IsCurrentAudioRenderValid();
        /// <summary>
        /// Each string is marshalled as a BSTR. nEnginePort is a 16-bit signed short holding -32768
        /// to 32767, so a port number passes unchanged only up to 32767; 8080 fits, and 40000 does
        /// not.
        /// </summary>
        [DispId(6)]
        bool Connect([In, MarshalAs(UnmanagedType.BStr)] string bstrUsername, [In, MarshalAs(UnmanagedType.BStr)] string bstrPassword, [In, MarshalAs(UnmanagedType.BStr)] string bstrEngineHostname, [In] short nEnginePort, [In, MarshalAs(UnmanagedType.BStr)] string bstrSourceGUID);
        [DispId(7)]
        bool ConnectUsingConfigurationXml([In, MarshalAs(UnmanagedType.BStr)] string bstrUsername, [In, MarshalAs(UnmanagedType.BStr)] string bstrPassword, [In, MarshalAs(UnmanagedType.BStr)] string bstrConfigurationXml);
        [DispId(8)]
        bool SetConfigurationXml([In, MarshalAs(UnmanagedType.BStr)] string bstrConfigurationXml);
        [DispId(9)]
        bool Disconnect();
        [DispId(10)]
        bool PlaybackStart([In] double dStartTimeInMilliseconds, [In] short nPlaybackDirection, [In] double dPlaybackSpeed);
        [DispId(11)]
        bool PlaybackStop();
        [DispId(12)]
        bool PlaybackReSync([In] double dSyncTimeInMilliseconds);
        [DispId(13)]
        bool LiveStart();
        [DispId(14)]
        bool LiveStop();
        [DispId(15)]
        void SetMuting([In] bool bMutingOn);
        [DispId(16)]
        bool SetVolume([In] double dVol);
        [DispId(17)]
        void SetAutoReconnectStatus([In] bool bAutoReconnectOn);
        [DispId(18)]
        void SetOnConnectionAttemptCompletedEventStatus([In] bool bEnableEvent);
        [DispId(19)]
        void SetOnConnectionLostEventStatus([In] bool bEnableEvent);
        [DispId(20)]
        bool IsConnected();
        [DispId(21)]
        void SetXmlEncoding([In, MarshalAs(UnmanagedType.BStr)] string bstrXmlEncoding);
        [DispId(22)]
        void SetAutoReconnectWaitTime([In] long llWaitTimeMS);
    }

    /// <summary>
    /// ComVisible(false) keeps these delegate types on the .NET side only. They are the handler
    /// types for the two events and for the sink helper's fields.
    /// </summary>
    [ComVisible(false)]
    public delegate void IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler([In] bool bConnectionSuccessful);

    [ComVisible(false)]
    public delegate void IAudioPlayerActiveXEvents_OnConnectionLostEventHandler();

    /// <summary>
    /// The coclass interface, so a caller can write new AudioPlayerActiveXImpl().
    /// </summary>
    [ComImport, Guid("C1037173-964F-49C9-9F35-CC8A4EA4576F"), CoClass(typeof(AudioPlayerActiveXImplClass))]
    public interface AudioPlayerActiveXImpl : IAudioPlayerActiveXImpl, IAudioPlayerActiveXEvents_Event
    {
    }

    /// <summary>
    /// The .NET face of the control's events; the runtime creates the provider named here to
    /// connect them to the control's connection point.
    /// </summary>
    [ComVisible(false), ComEventInterface(typeof(IAudioPlayerActiveXEvents), typeof(IAudioPlayerActiveXEvents_EventProvider))]
    public interface IAudioPlayerActiveXEvents_Event
    {
        /// <summary>
        /// Adding or removing a handler here is routed through the provider type named in this
        /// interface's ComEventInterface attribute; nothing is stored on the interface itself.
        /// </summary>
        event IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler OnConnectionAttemptCompleted;
        event IAudioPlayerActiveXEvents_OnConnectionLostEventHandler OnConnectionLost;
    }

    [Guid("31B3AFB3-462A-4135-80C4-151649CCD0D5"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("VideoOS.RemoteViewer.AudioPlayerActiveXDotNet.IAudioPlayerActiveXEvents\0\0"), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComImport]
    public partial class AudioPlayerActiveXImplClass : IAudioPlayerActiveXImpl, AudioPlayerActiveXImpl, IAudioPlayerActiveXEvents_Event
    {
        /// <summary>
        /// InternalCall with MethodCodeType.Runtime means these extern methods have no IL body, and
        /// the runtime forwards each call to the COM object. Their order here differs from the
        /// interface and does not matter, since each one maps to its interface member by name and
        /// signature.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
        public virtual extern void Init();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(10)]
        public virtual extern bool PlaybackStart([In] double dStartTimeInMilliseconds, [In] short nPlaybackDirection, [In] double dPlaybackSpeed);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(11)]
        public virtual extern bool PlaybackStop();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Close();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
        public virtual extern bool IsCurrentAudioRenderValid();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(6)]
        public virtual extern bool Connect([In, MarshalAs(UnmanagedType.BStr)] string bstrUsername, [In, MarshalAs(UnmanagedType.BStr)] string bstrPassword, [In, MarshalAs(UnmanagedType.BStr)] string bstrEngineHostname, [In] short nEnginePort, [In, MarshalAs(UnmanagedType.BStr)] string bstrSourceGUID);
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool ConnectUsingConfigurationXml([In, MarshalAs(UnmanagedType.BStr)] string bstrUsername, [In, MarshalAs(UnmanagedType.BStr)] string bstrPassword, [In, MarshalAs(UnmanagedType.BStr)] string bstrConfigurationXml);
        [DispId(8), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool SetConfigurationXml([In, MarshalAs(UnmanagedType.BStr)] string bstrConfigurationXml);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(12)]
        public virtual extern bool PlaybackReSync([In] double dSyncTimeInMilliseconds);
        [DispId(13), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool LiveStart();
        [DispId(14), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool LiveStop();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(15)]
        public virtual extern void SetMuting([In] bool bMutingOn);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(16)]
        public virtual extern bool SetVolume([In] double dVol);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(17)]
        public virtual extern void SetAutoReconnectStatus([In] bool bAutoReconnectOn);
        [DispId(18), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetOnConnectionAttemptCompletedEventStatus([In] bool bEnableEvent);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(19)]
        public virtual extern void SetOnConnectionLostEventStatus([In] bool bEnableEvent);
        [DispId(20), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool IsConnected();
        [DispId(21), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetXmlEncoding([In, MarshalAs(UnmanagedType.BStr)] string bstrXmlEncoding);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(22)]
        public virtual extern void SetAutoReconnectWaitTime([In] long llWaitTimeMS);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Reset();
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool SetPreferredAudioRender([In] short nRenderType, [In] long llRenderParam);
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern bool Disconnect();
        /// <summary>
        /// These extern events have no accessor bodies. The runtime supplies add and remove through
        /// the provider named on IAudioPlayerActiveXEvents_Event.
        /// </summary>
        public virtual extern event IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler OnConnectionAttemptCompleted;
        public virtual extern event IAudioPlayerActiveXEvents_OnConnectionLostEventHandler OnConnectionLost;
    }

    /// <summary>
    /// This is the object the control calls back on. With ClassInterfaceType.None it exposes only
    /// IAudioPlayerActiveXEvents to COM, and FHidden hides it in the type library.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class IAudioPlayerActiveXEvents_SinkHelper : IAudioPlayerActiveXEvents
    {
        /// <summary>
        /// The field is public so that code outside the class can combine or remove handlers
        /// directly. While it is null, a call from the control does nothing.
        /// </summary>
        public IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler m_OnConnectionAttemptCompletedDelegate;
        public IAudioPlayerActiveXEvents_OnConnectionLostEventHandler m_OnConnectionLostDelegate;
        /// <summary>
        /// This int is public and is 0 after construction; code outside the class sets and reads
        /// it.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// The constructor is internal, so only code in this assembly creates sinks. The three
        /// assignments repeat the defaults the fields would have anyway.
        /// </summary>
        internal IAudioPlayerActiveXEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_OnConnectionAttemptCompletedDelegate = null;
            this.m_OnConnectionLostDelegate = null;
        }

        public void OnConnectionAttemptCompleted(bool bConnectionSuccessful)
        {
            // The field is copied to a local first. If another thread clears the field between the
            // null test and the call, the local still holds the delegate, so the call cannot throw
            // NullReferenceException.
            IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler handler = this.m_OnConnectionAttemptCompletedDelegate;
            if (handler != null)
            {
                // If handlers were combined into this delegate, each one runs in the order it was
                // added and gets the same bConnectionSuccessful value.
                handler(bConnectionSuccessful);
            }
        }

        public void OnConnectionLost()
        {
            // This uses the same local-copy step as OnConnectionAttemptCompleted, for the event
            // that takes no argument.
            IAudioPlayerActiveXEvents_OnConnectionLostEventHandler handler = this.m_OnConnectionLostDelegate;
            if (handler != null)
            {
                // If no handler is set, the control's call returns with nothing done.
                handler();
            }
        }
    }
}
