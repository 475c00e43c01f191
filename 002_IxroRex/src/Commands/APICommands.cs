/*
 * Holds the device's REST endpoint paths as constants, grouped by topic. ServerSentEvents quotes
 * most of them into the default subscription list it sends to the device. It also checks the list
 * the device returns against the mic level and beam direction paths.
 */
using System.Security;

namespace IxroRex.Commands
{
    public static class APICommands
    {
        // Information
        public const string apiDeviceSite = @"/api/device/site";
        public const string apiDeviceIdentification = @"/api/device/identification";
        public const string apiDeviceState = @"/api/device/state";
        public const string apiDeviceIdentity = @"/api/device/identity";
        public const string apiFirmwareUpdateState = @"/api/firmware/update/state";

        // LED
        public const string apiDeviceLED = @"/api/device/leds/ring";

        // Audio
        public const string apiAudioInputsMicLevel = @"/api/audio/inputs/microphone/level";
        public const string apiAudioOutputsLevel = @"/api/audio/outputs/analog";
        public const string apiAudioMute = @"/api/audio/outputs/global/mute";
        public const string apiAudioEqualizer = @"/api/audio/equalizer";
        public const string apiAudioVoiceLift = @"/api/audio/outputs/dante/local";
        /// <summary>
        /// This path is a prefix of apiAudioInputMicBeam, but list Contains checks compare whole
        /// strings, so the two never match each other.
        /// </summary>
        public const string apiAudioInputMicSensitivity = @"/api/audio/inputs/microphone/beam";
        /// <summary>
        /// Not among BuildSubscriptions' defaults; its presence in the device's list sets
        /// Tcc.PositionTracking.
        /// </summary>
        public const string apiAudioInputMicBeam = @"/api/audio/inputs/microphone/beam/direction";
        public const string apiAudioInputMicExclusionZones = @"/api/audio/inputs/microphone/exclusionZones";
        public const string apiAudioInputMicPriorityZones = @"/api/audio/inputs/microphone/priorityZones";
    }
}
