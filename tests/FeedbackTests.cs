/*
 * Each test builds a fresh Module, feeds JObject messages straight to Tcc.Feedback.ProcessData
 * without any connection, and then checks TCC's fields and the trigger names recorded in Fired, in
 * order. The assertions follow Feed with no wait. They therefore rely on ProcessData setting the
 * fields and firing triggers before it returns. The last tests pin down edge rules: which key
 * wins, how colour names map to codes, and what a message that breaks off leaves behind.
 */
using System.Collections.Concurrent;
using IxroRex;
using IxroRex.JSON;
using Newtonsoft.Json.Linq;
using Xunit;

// Device information, LED, audio, microphone and passthrough feedback through the ProcessFeedback
// that TCC joins, and the rules they rest on.
public class FeedbackTests
{
    readonly Module Module = new Module();
    TCC Tcc => Module.Tcc;
    ConcurrentQueue<string> Fired => Module.Fired;

    /// <summary>
    /// JObject.Parse throws on text that is not an object, so each fed string must be an object
    /// keyed by the API path.
    /// </summary>
    void Feed(string json) => Tcc.Feedback.ProcessData(JObject.Parse(json));

    [Fact]
    public void DeviceInformation()
    {
        Feed(@"{""/api/device/state"":{""state"":""ready"",""warnings"":""none""}}");
        Feed(@"{""/api/device/site"":{""deviceName"":""Room 4"",""location"":""Floor 2"",""position"":""Ceiling""}}");
        // The test expects visual true to become DeviceVisual 1.
        Feed(@"{""/api/device/identification"":{""visual"":true}}");
        Feed(@"{""/api/device/identity"":{""product"":""Mic"",""serial"":""S123""}}");
        Feed(@"{""/api/firmware/update/state"":{""deviceVersion"":""1.2.3""}}");

        Assert.Equal(new[] { "ready", "none", "Room 4", "Floor 2", "Ceiling", "Mic", "S123", "1.2.3" },
            new[] { Tcc.DeviceState, Tcc.DeviceWarning, Tcc.DeviceName, Tcc.DeviceLocation, Tcc.DevicePosition, Tcc.DeviceProduct, Tcc.DeviceSerial, Tcc.DeviceFirmware });
        Assert.Equal(1, Tcc.DeviceVisual);
        Assert.Equal(new[] { "OnDeviceStateUpdate", "OnDeviceSiteUpdate", "OnDeviceIdentificationUpdate", "OnDeviceIdentityUpdate", "OnDeviceFirmwareUpdate" }, Fired);
    }

    [Fact]
    public void LedRing()
    {
        Feed(@"{""/api/device/leds/ring"":{""brightness"":80,""micCustom"":{""color"":""Blue"",""enabled"":true},""micOn"":{""color"":""lightGreen""},""micMute"":{""color"":""red""}}}");
        // This second message carries only brightness. The expected values show the colours kept
        // from the first message and the trigger firing again.
        Feed(@"{""/api/device/leds/ring"":{""brightness"":40}}");

        // Expected colour codes: Blue gives 3, lightGreen 1 and red 4, and micCustom enabled true
        // gives 1.
        Assert.Equal(new short[] { 40, 3, 1, 1, 4 }, new[] { Tcc.LEDBrightness, Tcc.LEDCustomColor, Tcc.LEDCustomColorActive, Tcc.LEDMicOnColor, Tcc.LEDMicMuteColor });
        Assert.Equal(new[] { "OnDeviceLEDUpdate", "OnDeviceLEDUpdate" }, Fired);
    }

    [Fact]
    public void Audio()
    {
        Feed(@"{""/api/audio/outputs/global/mute"":{""enabled"":true}}");
        Feed(@"{""/api/audio/outputs/analog"":{""gain"":-6}}");
        // Three gains become a three-element AudioEqLevels with the same values.
        Feed(@"{""/api/audio/equalizer"":{""gains"":[1,-2,3]}}");
        Feed(@"{""/api/audio/outputs/dante/local"":{""voiceLiftEnabled"":true}}");
        Feed(@"{""/api/audio/inputs/microphone/level"":{""peak"":-12}}");

        Assert.Equal(new short[] { 1, -6, 1, -12 }, new[] { Tcc.AudioMute, Tcc.AudioAttenuationLevel, Tcc.VoiceLift, Tcc.AudioLeveldB });
        Assert.Equal(new short[] { 1, -2, 3 }, Tcc.AudioEqLevels);
        Assert.Equal(new[] { "OnAudioMute", "OnAudioOutputLevel", "OnAudioEqLevels", "OnAudioVoiceLift", "OnAudioInputsMicLevel" }, Fired);
    }

    [Fact]
    public void Microphone()
    {
        Feed(@"{""/api/audio/inputs/microphone/beam"":{""sourceDetectionThreshold"":""medium""}}");
        Feed(@"{""/api/audio/inputs/microphone/beam/direction"":{""azimuth"":45,""elevation"":30}}");
        // The five zone objects map in order to ExclusionZone as 1 for enabled and 0 for disabled.
        Feed(@"{""/api/audio/inputs/microphone/exclusionZones"":[{""enabled"":true},{""enabled"":false},{""enabled"":true},{""enabled"":false},{""enabled"":true}]}");
        // The first priority zone's enabled flag becomes PriorityZone 1.
        Feed(@"{""/api/audio/inputs/microphone/priorityZones"":[{""enabled"":true}]}");

        Assert.Equal("medium", Tcc.SensitivityThreshold);
        Assert.Equal(new short[] { 45, 30, 1 }, new[] { Tcc.BeamAzimuth, Tcc.BeamElevation, Tcc.PriorityZone });
        Assert.Equal(new short[] { 1, 0, 1, 0, 1 }, Tcc.ExclusionZone);
        Assert.Equal(new[] { "OnSensitivityThreshold", "OnBeamDirection", "OnExclusionZones", "OnPriorityZones" }, Fired);
    }

    [Fact]
    public void UnknownKeyIsPassedThroughAsJsonText()
    {
        Feed(@"{""/api/other"":{""a"":1}}");

        // Re-parsing and printing without formatting makes the comparison ignore whitespace. The
        // whole message, key included, is expected as the passthrough text.
        Assert.Equal(@"{""/api/other"":{""a"":1}}", JObject.Parse(Tcc.PassthroughFeedback).ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(new[] { "OnPassthroughUpdate" }, Fired);
    }

    [Fact]
    public void BeamDirectionKeyIsTakenBeforeBeam()
    {
        // Both keys arrive in one message. Only the direction is expected to be handled, so the
        // threshold stays null and one trigger fires.
        Feed(@"{""/api/audio/inputs/microphone/beam"":{""sourceDetectionThreshold"":""high""},""/api/audio/inputs/microphone/beam/direction"":{""azimuth"":10}}");

        Assert.Equal(10, Tcc.BeamAzimuth);
        Assert.Null(Tcc.SensitivityThreshold);
        Assert.Equal(new[] { "OnBeamDirection" }, Fired);
    }

    [Fact]
    public void UnknownColourNameGivesTheGreenCode()
    {
        // An unknown name, purple, is expected to give code 2.
        Feed(@"{""/api/device/leds/ring"":{""micCustom"":{""color"":""purple""},""micOn"":{""color"":""red""},""micMute"":{""color"":""red""}}}");

        Assert.Equal(2, Tcc.LEDCustomColor);
    }

    [Fact]
    public void MessageBreakingOffKeepsEarlierValuesAndSkipsTrigger()
    {
        // Seeding earlier values shows which slots a message overwrote and which it kept.
        Tcc.ExclusionZone[3] = 1;
        Tcc.AudioEqLevels = new short[] { 7 };

        // With three zones instead of five, slots 0 to 2 become 1 and slots 3 and 4 keep 1 and 0,
        // and no trigger fires.
        Feed(@"{""/api/audio/inputs/microphone/exclusionZones"":[{""enabled"":true},{""enabled"":true},{""enabled"":true}]}");
        // 40000 exceeds short.MaxValue, 32767. The message breaks off, AudioEqLevels keeps its
        // seeded { 7 } and no trigger fires.
        Feed(@"{""/api/audio/equalizer"":{""gains"":[1,40000]}}");

        Assert.Equal(new short[] { 1, 1, 1, 1, 0 }, Tcc.ExclusionZone);
        Assert.Equal(new short[] { 7 }, Tcc.AudioEqLevels);
        Assert.Empty(Fired);
    }

    [Theory]
    [InlineData(@"{""sessionUUID"":""a""}", true)]
    [InlineData(@"[""/api/device/site""]", false)]
    [InlineData("keep-alive", false)]
    public void OnlyAJsonObjectIsValid(string text, bool valid)
    {
        // keep-alive fails to parse and gives false. The array parses but is not a JObject, so it
        // also gives false.
        Assert.Equal(valid, JSONValidator.IsValidJson(text));
    }
}
