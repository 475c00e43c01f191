// The control program's part: starts the module, prints what each trigger announces and runs
// typed commands. Usage: Example <device address> <password>
using System;
using IxroRex;

// The device address and password come from the first two command-line arguments.
TCC tcc = new TCC();
// Initialize must run before the handlers are registered, because it creates SessionStatusEvent;
// subscribing before it would dereference null.
tcc.Initialize(args[0], args[1]);

tcc.SessionStatusEvent.SessionStatusUpdate += (sender, e) => Console.WriteLine("Session " + (e.SessionStateData ? "up" : "down"));
// Each trigger is a single delegate property, so this assignment replaces any earlier one.
// Triggers pass no data, so each handler reads TCC's fields itself.
tcc.OnPassthroughUpdate = () => Console.WriteLine("Passthrough: " + tcc.PassthroughFeedback);
tcc.OnDeviceStateUpdate = () => Console.WriteLine("State: {0}, warnings: {1}", tcc.DeviceState, tcc.DeviceWarning);
tcc.OnDeviceSiteUpdate = () => Console.WriteLine("Site: {0}, {1}, {2}", tcc.DeviceName, tcc.DeviceLocation, tcc.DevicePosition);
tcc.OnDeviceIdentificationUpdate = () => Console.WriteLine("Identification visual: " + tcc.DeviceVisual);
tcc.OnDeviceIdentityUpdate = () => Console.WriteLine("Identity: {0}, serial {1}", tcc.DeviceProduct, tcc.DeviceSerial);
tcc.OnDeviceFirmwareUpdate = () => Console.WriteLine("Firmware: " + tcc.DeviceFirmware);
tcc.OnDeviceLEDUpdate = () => Console.WriteLine("LED: brightness {0}, custom colour {1} on {2}, mic on colour {3}, mic mute colour {4}",
    tcc.LEDBrightness, tcc.LEDCustomColor, tcc.LEDCustomColorActive, tcc.LEDMicOnColor, tcc.LEDMicMuteColor);
tcc.OnAudioInputsMicLevel = () => Console.WriteLine("Mic level: {0} dB, audio tracking {1}", tcc.AudioLeveldB, tcc.AudioTracking);
tcc.OnAudioMute = () => Console.WriteLine("Mute: " + tcc.AudioMute);
tcc.OnAudioOutputLevel = () => Console.WriteLine("Output gain: " + tcc.AudioAttenuationLevel);
tcc.OnAudioEqLevels = () => Console.WriteLine("Equalizer: " + string.Join(", ", tcc.AudioEqLevels));
tcc.OnAudioVoiceLift = () => Console.WriteLine("Voice lift: " + tcc.VoiceLift);
tcc.OnSensitivityThreshold = () => Console.WriteLine("Sensitivity threshold: " + tcc.SensitivityThreshold);
tcc.OnBeamDirection = () => Console.WriteLine("Beam: azimuth {0}, elevation {1}, position tracking {2}", tcc.BeamAzimuth, tcc.BeamElevation, tcc.PositionTracking);
tcc.OnExclusionZones = () => Console.WriteLine("Exclusion zones: " + string.Join(", ", tcc.ExclusionZone));
tcc.OnPriorityZones = () => Console.WriteLine("Priority zone: " + tcc.PriorityZone);

Console.WriteLine("Commands: connect, add <path>, remove <path>, put <path> <json>, disconnect, quit");
string line;
// The loop ends on quit or at end of input, when ReadLine gives null.
while ((line = Console.ReadLine()) != null)
{
    // Splitting into at most three parts keeps a put's JSON body whole even if it has spaces: "put
    // /api/x {"a": 1}" gives "put", "/api/x" and "{"a": 1}".
    string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    switch (words.Length == 0 ? "" : words[0])
    {
        // These calls only start the request and return. Results show up later through the
        // triggers and session status above.
        case "connect": tcc.StartSubscriptions(); break;
        // The when guards send a command with the wrong number of words to default, as does an
        // empty line mapped to "".
        case "add" when words.Length == 2: tcc.AddSubscriptions(words[1]); break;
        case "remove" when words.Length == 2: tcc.RemoveSubscriptions(words[1]); break;
        case "put" when words.Length == 3: tcc.ChangeData(words[1], words[2]); break;
        case "disconnect": tcc.StopSubscriptions(); break;
        case "quit": return;
        default: Console.WriteLine("Unknown command: " + line); break;
    }
}
