// Drives every job of the audio-player control through the interop library and prints each
// result: Example.exe HOST PORT [SOURCE-GUID], with any TCP listener at HOST:PORT as the engine.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using VideoOS.RemoteViewer.AudioPlayerActiveXDotNet;

public static class Program
{
    /// <summary>
    /// What .NET Framework's runtime does for control.OnConnectionLost += ...: it reads
    /// [ComEventInterface] from IAudioPlayerActiveXEvents_Event and creates that event provider
    /// with the control. Mono doesn't wire events of a ComImport class, so this does the same step
    /// by reflection; subscribe through the interface it returns and dispose it at the end.
    /// </summary>
    public static IAudioPlayerActiveXEvents_Event Events(object control)
    {
        ComEventInterfaceAttribute info = (ComEventInterfaceAttribute)typeof(IAudioPlayerActiveXEvents_Event).GetCustomAttribute(typeof(ComEventInterfaceAttribute));
        return (IAudioPlayerActiveXEvents_Event)Activator.CreateInstance(info.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { control }, null);
    }

    static void Show(string call, object result = null)
    {
        Console.WriteLine(result == null ? call : call + " -> " + result);
    }

    public static void Main(string[] args)
    {
        string host = args[0];
        short port = short.Parse(args[1]);
        string source = args.Length > 2 ? args[2] : Guid.Empty.ToString();
        AudioPlayerActiveXImpl control = new AudioPlayerActiveXImpl();
        IAudioPlayerActiveXEvents_Event events = Events(control);
        events.OnConnectionAttemptCompleted += ok => Show("event OnConnectionAttemptCompleted", ok);
        events.OnConnectionLost += () => Show("event OnConnectionLost");

        control.Init();
        Show("Init");
        Show("SetPreferredAudioRender", control.SetPreferredAudioRender(0, 0));
        Show("IsCurrentAudioRenderValid", control.IsCurrentAudioRenderValid());
        control.SetOnConnectionAttemptCompletedEventStatus(true);
        control.SetOnConnectionLostEventStatus(true);
        Show("SetOnConnectionAttemptCompletedEventStatus, SetOnConnectionLostEventStatus");
        control.SetAutoReconnectStatus(true);
        control.SetAutoReconnectWaitTime(5000);
        control.SetXmlEncoding("utf-8");
        Show("SetAutoReconnectStatus, SetAutoReconnectWaitTime, SetXmlEncoding");

        Show("Connect", control.Connect("user", "password", host, port, source));
        Show("IsConnected", control.IsConnected());
        Show("LiveStart", control.LiveStart());
        Show("SetVolume", control.SetVolume(0.5));
        control.SetMuting(true);
        control.SetMuting(false);
        Show("SetMuting on, off");
        Show("LiveStop", control.LiveStop());
        Show("PlaybackStart", control.PlaybackStart(0, 1, 1.0));
        Show("PlaybackReSync", control.PlaybackReSync(1000));
        Show("PlaybackStop", control.PlaybackStop());
        Show("Disconnect", control.Disconnect());

        string xml = "<engine hostname=\"" + host + "\" port=\"" + port + "\" />";
        Show("SetConfigurationXml", control.SetConfigurationXml(xml));
        Show("ConnectUsingConfigurationXml", control.ConnectUsingConfigurationXml("user", "password", xml));
        Show("Disconnect", control.Disconnect());
        control.Reset();
        Show("Reset");
        control.Close();
        Show("Close");
        ((IDisposable)events).Dispose();
    }
}
