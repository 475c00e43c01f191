using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxroRex;
using IxroRex.Commands;
using Microsoft.AspNetCore.Builder;
using Xunit;

// The device stand-in on 127.0.0.1:443, started on its sample state file.
public sealed class DeviceFixture : IAsyncLifetime
{
    WebApplication Device;

    public Task InitializeAsync()
    {
        Device = DeviceStandIn.Build(Module.Password, Path.Combine(AppContext.BaseDirectory, "sample-state.json"));
        return Device.StartAsync();
    }

    public Task DisposeAsync() => Device.StopAsync();
}

// Connecting, tracking, commands and reconnecting through TCC's start methods, as the example
// calls them. Each test runs on the thread pool as a control program would: under xunit's
// synchronization context, the test would wait for the module's stream to end.
public class ConnectionTests : IClassFixture<DeviceFixture>, IDisposable
{
    readonly Module Module = new Module();
    TCC Tcc => Module.Tcc;

    // Connects and waits for every base path's trigger and the passthrough of the session message.
    void Connect()
    {
        Module.Fired.Clear();
        Tcc.StartSubscriptions();
        Assert.True(Module.WaitFor(() => Module.SessionUp && Module.Fired.Distinct().Count() >= 14));
    }

    public void Dispose() => Tcc.StopSubscriptions();

    [Fact]
    public Task ConnectSubscribesTheBasePaths() => Task.Run(() =>
    {
        Connect();

        Assert.Equal(new[] { "Meeting Room 1", "medium" }, new[] { Tcc.DeviceName, Tcc.SensitivityThreshold });
        Assert.Equal(new short[] { 3, 4 }, new[] { Tcc.LEDBrightness, Tcc.LEDMicMuteColor });
        Assert.DoesNotContain("OnAudioInputsMicLevel", Module.Fired);
    });

    [Fact]
    public Task FailedRequestReportsTheSessionDown() => Task.Run(() =>
    {
        // Nothing listens on 127.0.0.2:443; the status starts up so that the report of down shows.
        Module unreachable = new Module("127.0.0.2") { SessionUp = true };
        unreachable.Tcc.StartSubscriptions();

        Assert.True(unreachable.WaitFor(() => !unreachable.SessionUp));
    });

    [Fact]
    public Task AddAndRemoveTracking() => Task.Run(() =>
    {
        Connect();

        Tcc.AddSubscriptions(APICommands.apiAudioInputsMicLevel);
        Assert.True(Module.WaitFor(() => Tcc.AudioTracking == 1 && Tcc.AudioLeveldB == -40));
        Tcc.RemoveSubscriptions(APICommands.apiAudioInputsMicLevel);
        Assert.True(Module.WaitFor(() => Tcc.AudioTracking == 0));
    });

    [Fact]
    public Task ChangeDataComesBackOnTheStream() => Task.Run(() =>
    {
        Connect();
        Assert.Equal(0, Tcc.AudioMute);

        Tcc.ChangeData(APICommands.apiAudioMute, @"{""enabled"":true}");
        Assert.True(Module.WaitFor(() => Tcc.AudioMute == 1));
    });

    [Fact]
    public Task ReconnectSubscribesAgainWithTracking() => Task.Run(() =>
    {
        Connect();
        Tcc.AddSubscriptions(APICommands.apiAudioInputsMicLevel);
        Assert.True(Module.WaitFor(() => Tcc.AudioTracking == 1 && Tcc.AudioLeveldB == -40));

        Tcc.StopSubscriptions();
        Assert.True(Module.WaitFor(() => !Module.SessionUp));
        Tcc.AudioLeveldB = 0;
        Connect();

        Assert.True(Module.WaitFor(() => Tcc.AudioLeveldB == -40));
    });

    [Fact]
    public Task CommandBeforeASessionChangesNothing() => Task.Run(() =>
    {
        Tcc.ChangeData(APICommands.apiDeviceSite, @"{""deviceName"":""Changed""}");
        Connect();

        Assert.Equal("Meeting Room 1", Tcc.DeviceName);
    });
}
