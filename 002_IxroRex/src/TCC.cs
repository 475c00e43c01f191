/*
 * Feedback values land in TCC's public fields, and each trigger method calls the delegate the
 * control program set. Initialize builds the session ID event, the session status event,
 * ProcessFeedback and ServerSentEvents, and hands the last two this TCC and the shared events. The
 * subscription and command methods use the ServerSentEvents that Initialize created. Calling them
 * before Initialize therefore dereferences null.
 */
using IxroRex.Connection;
using IxroRex.Events;

namespace IxroRex
{
    /// <summary>
    /// The control program's side of the module: it starts the connection, and holds the values
    /// that the feedback leaves. Each trigger calls the delegate the control program registered,
    /// which then reads the matching values itself.
    /// </summary>
    public class TCC
    {
        /// <summary>
        /// Triggers carry no arguments, so the fields below are the only way data reaches the
        /// handler.
        /// </summary>
        public delegate void TriggerDelegate();

        public bool _debug;

        // Passthrough
        public string PassthroughFeedback;

        // Information
        public string DeviceState;
        public string DeviceWarning;
        public string DeviceName;
        public string DeviceLocation;
        public string DevicePosition;
        /// <summary>
        /// Flags such as identification visual are kept as short values; the tests feed true and
        /// expect 1.
        /// </summary>
        public short DeviceVisual;
        public string DeviceProduct;
        public string DeviceSerial;
        public string DeviceFirmware;

        // LED
        public short LEDBrightness;
        public short LEDCustomColor;
        public short LEDCustomColorActive;
        public short LEDMicOnColor;
        public short LEDMicMuteColor;

        // Audio
        public short AudioLeveldB;
        public short AudioTracking;
        public short AudioMute;
        public short AudioAttenuationLevel;
        /// <summary>
        /// This stays null until the first equalizer feedback and is replaced as a whole array.
        /// </summary>
        public short[] AudioEqLevels;
        public short VoiceLift;

        // Microphone
        public string SensitivityThreshold;
        public short BeamAzimuth;
        public short BeamElevation;
        public short PositionTracking;
        /// <summary>
        /// Five slots written in place. The tests expect a shorter zone list to leave the later
        /// slots as they were.
        /// </summary>
        public short[] ExclusionZone = new short[5];
        public short PriorityZone;

        // Delegates registered by the control program
        public TriggerDelegate OnPassthroughUpdate { get; set; }
        public TriggerDelegate OnDeviceStateUpdate { get; set; }
        public TriggerDelegate OnDeviceSiteUpdate { get; set; }
        public TriggerDelegate OnDeviceIdentificationUpdate { get; set; }
        public TriggerDelegate OnDeviceIdentityUpdate { get; set; }
        public TriggerDelegate OnDeviceFirmwareUpdate { get; set; }
        public TriggerDelegate OnDeviceLEDUpdate { get; set; }
        public TriggerDelegate OnAudioInputsMicLevel { get; set; }
        public TriggerDelegate OnAudioMute { get; set; }
        public TriggerDelegate OnAudioOutputLevel { get; set; }
        public TriggerDelegate OnAudioEqLevels { get; set; }
        public TriggerDelegate OnAudioVoiceLift { get; set; }
        public TriggerDelegate OnSensitivityThreshold { get; set; }
        public TriggerDelegate OnBeamDirection { get; set; }
        public TriggerDelegate OnExclusionZones { get; set; }
        public TriggerDelegate OnPriorityZones { get; set; }

        /// <summary>
        /// With no delegate registered, the null-conditional call makes the trigger do nothing.
        /// </summary>
        public void triggerPassthroughUpdate() { OnPassthroughUpdate?.Invoke(); }
        public void triggerDeviceStateUpdate() { OnDeviceStateUpdate?.Invoke(); }
        public void triggerDeviceSiteUpdate() { OnDeviceSiteUpdate?.Invoke(); }
        public void triggerDeviceIdentificationUpdate() { OnDeviceIdentificationUpdate?.Invoke(); }
        public void triggerDeviceIdentityUpdate() { OnDeviceIdentityUpdate?.Invoke(); }
        public void triggerDeviceFirmwareUpdate() { OnDeviceFirmwareUpdate?.Invoke(); }
        public void triggerDeviceLEDUpdate() { OnDeviceLEDUpdate?.Invoke(); }
        public void triggerAudioInputsMicLevel() { OnAudioInputsMicLevel?.Invoke(); }
        public void triggerAudioMute() { OnAudioMute?.Invoke(); }
        public void triggerAudioOutputLevel() { OnAudioOutputLevel?.Invoke(); }
        public void triggerAudioEqLevels() { OnAudioEqLevels?.Invoke(); }
        public void triggerAudioVoiceLift() { OnAudioVoiceLift?.Invoke(); }
        public void triggerSensitivityThreshold() { OnSensitivityThreshold?.Invoke(); }
        public void triggerBeamDirection() { OnBeamDirection?.Invoke(); }
        public void triggerExclusionZones() { OnExclusionZones?.Invoke(); }
        public void triggerPriorityZones() { OnPriorityZones?.Invoke(); }

        // Connection
        public UpdateSessionStatusEvent SessionStatusEvent { get; private set; }
        public ProcessFeedback Feedback { get; private set; }
        private ServerSentEvents Sse { get; set; }

        /// <summary>
        /// Creates and joins the module's classes for the device at this address.
        /// </summary>
        public void Initialize(string address, string password)
        {
            // The same session ID event goes to both ProcessFeedback and ServerSentEvents; it is
            // their only shared link. It is created locally, so nothing outside TCC reaches it.
            UpdateSessionIDEvent sessionIDEvent = new UpdateSessionIDEvent();
            SessionStatusEvent = new UpdateSessionStatusEvent();
            Feedback = new ProcessFeedback(this, sessionIDEvent);
            Sse = new ServerSentEvents(this, Feedback, SessionStatusEvent, sessionIDEvent);
            // A second Initialize builds fresh objects, so handlers on the old SessionStatusEvent
            // stop hearing anything.
            Sse.BaseURI = address;
            Sse.Password = password;
        }

        // The control program calls void methods; each starts the matching request and returns.
        public void StartSubscriptions() { _ = Sse.StartSubscriptions(); }
        public void StopSubscriptions() { _ = Sse.StopSubscriptions(); }
        public void AddSubscriptions(string command) { _ = Sse.AddSubscriptions(command); }
        public void RemoveSubscriptions(string command) { _ = Sse.RemoveSubscriptions(command); }
        public void ChangeData(string command, string body) { _ = Sse.ChangeData(command, body); }
    }
}
