// The interop classes against the control (under Mono, the stand-in of stubs/ole32), with a
// TcpListener on 127.0.0.1 as the engine; events are subscribed as the example does.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VideoOS.RemoteViewer.AudioPlayerActiveXDotNet;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose after it, so every test starts with
/// its own listener, control, event provider and empty event log.
/// </summary>
public class ControlTests : IDisposable
{
    /// <summary>
    /// Port 0 makes the system choose a free loopback port; the Port property reads the chosen one
    /// back once the listener has started.
    /// </summary>
    readonly TcpListener m_engine = new TcpListener(IPAddress.Loopback, 0);
    readonly AudioPlayerActiveXImpl m_control = new AudioPlayerActiveXImpl();
    readonly IAudioPlayerActiveXEvents_Event m_events;
    /// <summary>
    /// Handlers append here in the order the events fire, so tests can compare the whole sequence.
    /// </summary>
    readonly List<string> m_seen = new List<string>();

    public ControlTests()
    {
        // The listener starts before any Connect, so the TCP handshake completes from the listen
        // backlog even though nothing has called AcceptTcpClient yet.
        m_engine.Start();
        m_events = Program.Events(m_control);
        m_control.Init();
        // Both event switches start on, so a test sees events unless it turns them off itself.
        m_control.SetOnConnectionAttemptCompletedEventStatus(true);
        m_control.SetOnConnectionLostEventStatus(true);
    }

    /// <summary>
    /// The event provider is disposed before the control is closed, and the listener stops last.
    /// </summary>
    public void Dispose()
    {
        ((IDisposable)m_events).Dispose();
        m_control.Close();
        m_engine.Stop();
    }

    int Port => ((IPEndPoint)m_engine.LocalEndpoint).Port;

    bool Connect() => m_control.Connect("user", "password", "127.0.0.1", (short)Port, Guid.Empty.ToString());

    /// <summary>
    /// Accepting the waiting client and closing it ends the control's connection from the engine's
    /// side.
    /// </summary>
    void LoseConnection()
    {
        m_engine.AcceptTcpClient().Close();
        // SpinUntil polls for up to 2000 ms, and the assert fails if the control still reports a
        // connection when that time runs out.
        Assert.True(SpinWait.SpinUntil(() => !m_control.IsConnected(), 2000));
    }

    [Fact]
    public void RenderAndSettingsReachTheControlAndResetPutsThemBack()
    {
        // The render is invalid until SetPreferredAudioRender succeeds, and Reset puts it back to
        // invalid.
        Assert.False(m_control.IsCurrentAudioRenderValid());
        Assert.True(m_control.SetPreferredAudioRender(1, 1L << 40));
        Assert.True(m_control.IsCurrentAudioRenderValid());
        Assert.True(m_control.SetVolume(0.5));
        m_control.SetMuting(true);
        m_control.SetAutoReconnectStatus(true);
        m_control.SetAutoReconnectWaitTime(5000);
        m_control.SetXmlEncoding("utf-8");
        m_control.Reset();
        Assert.False(m_control.IsCurrentAudioRenderValid());
    }

    [Fact]
    public void ConnectFollowsTheEngine()
    {
        Assert.True(Connect());
        Assert.True(m_control.IsConnected());
        Assert.True(m_control.Disconnect());
        Assert.False(m_control.IsConnected());
        // A second Disconnect returns false because no connection is left.
        Assert.False(m_control.Disconnect());
        // Once the listener stops, the connection is refused, so Connect returns false.
        m_engine.Stop();
        Assert.False(Connect());
    }

    [Fact]
    public void ConnectUsingConfigurationXmlFollowsTheEngineItNames()
    {
        // The XML names the live listener's port, so both calls reach the engine.
        string xml = "<engine hostname=\"127.0.0.1\" port=\"" + Port + "\" />";
        Assert.True(m_control.SetConfigurationXml(xml));
        Assert.True(m_control.ConnectUsingConfigurationXml("user", "password", xml));
        Assert.True(m_control.IsConnected());
        Assert.True(m_control.Disconnect());
        m_engine.Stop();
        Assert.False(m_control.ConnectUsingConfigurationXml("user", "password", xml));
    }

    [Fact]
    public void LiveAndPlaybackNeedAConnectionAndTheStopsTellWhetherTheModeWasOn()
    {
        // Without a connection, neither mode can start.
        Assert.False(m_control.LiveStart());
        Assert.False(m_control.PlaybackStart(0, 1, 1.0));
        Assert.True(Connect());
        Assert.True(m_control.LiveStart());
        Assert.True(m_control.LiveStop());
        // Each stop returns true only while its mode is on, so repeating it returns false.
        Assert.False(m_control.LiveStop());
        Assert.True(m_control.PlaybackStart(0, 1, 1.0));
        Assert.True(m_control.PlaybackReSync(1000));
        Assert.True(m_control.PlaybackStop());
        Assert.False(m_control.PlaybackStop());
    }

    [Fact]
    public void AttemptEventReportsEachResult()
    {
        m_events.OnConnectionAttemptCompleted += ok => m_seen.Add("attempt " + ok);
        Connect();
        m_engine.Stop();
        Connect();
        // Two attempts give exactly two events, in order: a success, then a failure.
        Assert.Equal(new[] { "attempt True", "attempt False" }, m_seen);
    }

    [Fact]
    public void LostEventComesWhenTheEngineClosesTheConnection()
    {
        m_events.OnConnectionLost += () => m_seen.Add("lost");
        Assert.True(Connect());
        LoseConnection();
        Assert.Equal(new[] { "lost" }, m_seen);
    }

    [Fact]
    public void NoEventWhileSwitchedOff()
    {
        m_events.OnConnectionAttemptCompleted += ok => m_seen.Add("attempt");
        m_events.OnConnectionLost += () => m_seen.Add("lost");
        // The switches go off after the handlers are attached, so the handlers exist but must not
        // be called.
        m_control.SetOnConnectionAttemptCompletedEventStatus(false);
        m_control.SetOnConnectionLostEventStatus(false);
        Connect();
        // LoseConnection still checks that the connection drops; only the events stay silent.
        LoseConnection();
        Assert.Empty(m_seen);
    }

    [Fact]
    public void RemovingTheLastHandlerStopsEventsAndAddingAgainSetsUpAgain()
    {
        IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler handler = ok => m_seen.Add("attempt");
        m_events.OnConnectionAttemptCompleted += handler;
        // Adding and then removing the only handler leaves none, so the next Connect records
        // nothing.
        m_events.OnConnectionAttemptCompleted -= handler;
        Connect();
        Assert.Empty(m_seen);
        m_events.OnConnectionAttemptCompleted += handler;
        Connect();
        Assert.Equal(new[] { "attempt" }, m_seen);
    }

    [Fact]
    public void RemovingOneHandlerLeavesTheOthers()
    {
        IAudioPlayerActiveXEvents_OnConnectionLostEventHandler first = () => m_seen.Add("first");
        m_events.OnConnectionAttemptCompleted += ok => m_seen.Add("attempt");
        m_events.OnConnectionLost += first;
        m_events.OnConnectionLost += () => m_seen.Add("second");
        // Only the first handler is removed, so the attempt handler and the second lost handler
        // still fire.
        m_events.OnConnectionLost -= first;
        Connect();
        LoseConnection();
        Assert.Equal(new[] { "attempt", "second" }, m_seen);
    }

    [Fact]
    public void NoEventAfterDispose()
    {
        m_events.OnConnectionAttemptCompleted += ok => m_seen.Add("attempt");
        m_events.OnConnectionLost += () => m_seen.Add("lost");
        ((IDisposable)m_events).Dispose();
        Connect();
        LoseConnection();
        Assert.Empty(m_seen);
    }
}
