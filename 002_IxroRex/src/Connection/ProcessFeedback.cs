/*
 * Turns JSON feedback messages from the device connection into state held on the shared Tcc
 * object. ProcessData first forwards any sessionUUID to the session event. It then hands the
 * message to a single handler, chosen by the first top-level API path key it contains. Messages
 * that match no key are stored whole as passthrough text. Each handler reads the fields it knows,
 * writes converted values into Tcc properties and then calls the matching Tcc trigger method so
 * listeners can read them. Handlers catch and print their own exceptions, so a throw partway
 * through leaves earlier fields written and skips that trigger.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using IxroRex.Events;

namespace IxroRex.Connection
{
    /// <summary>
    /// Keeps no state of its own beyond the two references given to the constructor; every result
    /// ends up on Tcc or goes out through the session event.
    /// </summary>
    public class ProcessFeedback
    {
        /// <summary>
        /// Both the debug switch and the destination of every parsed value; each handler writes
        /// properties here and then calls one of its trigger methods.
        /// </summary>
        TCC Tcc { get; set; }
        /// <summary>
        /// Receives the session UUID whenever a message carries one, whatever else the message
        /// holds.
        /// </summary>
        UpdateSessionIDEvent SessionIdEvent { get; set; }
        /// <summary>
        /// Neither argument is checked; a null Tcc makes ProcessData throw at its first debug
        /// check, which sits outside any try block.
        /// </summary>
        public ProcessFeedback(TCC tcc, UpdateSessionIDEvent sessionIdEvent)
        {
            Tcc = tcc;
            SessionIdEvent = sessionIdEvent;
        }
        /// <summary>
        /// Entry point for one parsed message; the session UUID is handled first and separately, so
        /// {"sessionUUID":"x","/api/device/state":{...}} both updates the session and runs
        /// ProcessDeviceStateKey.
        /// </summary>
        public void ProcessData(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessData jObj: {0}\n", jObj);

            // The JObject indexer returns null only for an absent property; a JSON null value
            // still passes this check and is forwarded as its string form.
            if (jObj["sessionUUID"] != null)
            {
                if (Tcc._debug) CrestronConsole.PrintLine("_sessionUUID: {0}\n", jObj["sessionUUID"].ToString());
                SessionIdEvent.UpdateSessionIDData(jObj["sessionUUID"].ToString());
            }

            // Only the first matching key in this chain is handled, so a message holding two API
            // paths updates just one of them. Keys match exact property names, so
            // ".../microphone/beam" and ".../microphone/beam/direction" never collide.
            if (jObj["/api/device/state"] != null)
            {
                ProcessDeviceStateKey(jObj);
            }
            else if (jObj["/api/device/site"] != null)
            {
                ProcessDeviceSiteKey(jObj);
            }
            else if (jObj["/api/device/identification"] != null)
            {
                ProcessDeviceIdentificationKey(jObj);
            }
            else if (jObj["/api/device/identity"] != null)
            {
                ProcessDeviceIdentityKey(jObj);
            }
            else if (jObj["/api/firmware/update/state"] != null)
            {
                ProcessFirmwareUpdateStateKey(jObj);
            }
            else if (jObj["/api/device/leds/ring"] != null)
            {
                ProcessDeviceLEDKey(jObj);
            }
            else if (jObj["/api/audio/inputs/microphone/level"] != null)
            {
                ProcessAudioInputsMicrophoneLevelKey(jObj);
            }
            else if (jObj["/api/audio/outputs/global/mute"] != null)
            {
                ProcessAudioMuteKey(jObj);
            }
            else if (jObj["/api/audio/outputs/analog"] != null)
            {
                ProcessAudioOutputsLevelKey(jObj);
            }
            else if (jObj["/api/audio/equalizer"] != null)
            {
                ProcessAudioEqualizerKey(jObj);
            }
            else if (jObj["/api/audio/outputs/dante/local"] != null)
            {
                ProcessAudioVoiceLiftKey(jObj);
            }
            else if (jObj["/api/audio/inputs/microphone/beam/direction"] != null)
            {
                ProcessAudioInputMicBeamKey(jObj);
            }
            else if (jObj["/api/audio/inputs/microphone/beam"] != null)
            {
                ProcessAudioInputMicSensitivityKey(jObj);
            }
            else if (jObj["/api/audio/inputs/microphone/exclusionZones"] != null)
            {
                ProcessAudioInputMicExclusionZonesKey(jObj);
            }
            else if (jObj["/api/audio/inputs/microphone/priorityZones"] != null)
            {
                ProcessAudioInputMicPriorityZonesKey(jObj);
            }
            else
            {
                // A message holding only a sessionUUID also lands here and is passed through in
                // full after the session update.
                Tcc.PassthroughFeedback = jObj.ToString();
                Tcc.triggerPassthroughUpdate();
            }
        }
        /// <summary>
        /// Stores the device state and its warnings as text and notifies listeners.
        /// </summary>
        public void ProcessDeviceStateKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessDeviceStateKey jObj: {0}\n", jObj);

            try
            {
                // If the value under "/api/device/state" is not a JSON object, indexing it throws
                // and the catch below prints the message instead of updating anything.
                if (jObj["/api/device/state"]["state"] != null)
                {
                    Tcc.DeviceState = jObj["/api/device/state"]["state"].ToString();
                }
                if (jObj["/api/device/state"]["warnings"] != null)
                {
                    // ToString gives the bare text for a string value but indented JSON text for
                    // an array or object, so the stored warnings keep that form.
                    Tcc.DeviceWarning = jObj["/api/device/state"]["warnings"].ToString();
                }
                // Fires even when neither field was present, in which case listeners see the
                // values left by the previous message.
                Tcc.triggerDeviceStateUpdate();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessDeviceStateKey e.message: {0}\n", e.Message);
            }
        }

        /// <summary>
        /// Copies name, location and position as text; each absent field keeps its earlier value,
        /// and the trigger still fires.
        /// </summary>
        public void ProcessDeviceSiteKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessDeviceSiteKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/device/site"]["deviceName"] != null)
                {
                    Tcc.DeviceName = jObj["/api/device/site"]["deviceName"].ToString();
                }
                if (jObj["/api/device/site"]["location"] != null)
                {
                    Tcc.DeviceLocation = jObj["/api/device/site"]["location"].ToString();
                }
                if (jObj["/api/device/site"]["position"] != null)
                {
                    Tcc.DevicePosition = jObj["/api/device/site"]["position"].ToString();
                }
                Tcc.triggerDeviceSiteUpdate();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessDeviceSiteKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Maps the identification "visual" flag to 1 or 0 on DeviceVisual.
        /// </summary>
        public void ProcessDeviceIdentificationKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessDeviceIdentificationKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/device/identification"]["visual"] != null)
                {
                    // The explicit bool cast throws if "visual" cannot be read as a boolean. The
                    // trigger sits inside this check, so it fires only when "visual" is present.
                    if ((bool)jObj["/api/device/identification"]["visual"] == true)
                        Tcc.DeviceVisual = 1;
                    else
                        Tcc.DeviceVisual = 0;
                    Tcc.triggerDeviceIdentificationUpdate();
                }
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessDeviceIdentificationKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Copies product and serial as text, then notifies listeners even if both were missing.
        /// </summary>
        public void ProcessDeviceIdentityKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessDeviceIdentityKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/device/identity"]["product"] != null)
                {
                    Tcc.DeviceProduct = jObj["/api/device/identity"]["product"].ToString();
                }
                if (jObj["/api/device/identity"]["serial"] != null)
                {
                    Tcc.DeviceSerial = jObj["/api/device/identity"]["serial"].ToString();
                }
                Tcc.triggerDeviceIdentityUpdate();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessDeviceIdentityKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Only the device firmware version is read from the update state; any other fields in that
        /// object are ignored.
        /// </summary>
        public void ProcessFirmwareUpdateStateKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessFirmwareUpdateStateKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/firmware/update/state"]["deviceVersion"] != null)
                {
                    Tcc.DeviceFirmware = jObj["/api/firmware/update/state"]["deviceVersion"].ToString();
                }
                Tcc.triggerDeviceFirmwareUpdate();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessFirmwareUpdateStateKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Maps a color name to a numeric code without regard to case, for example "Cyan" becomes
        /// "cyan" and returns 7. Any unlisted name, such as "white", returns 2, the same code as
        /// "green", so the two cannot be told apart afterwards. Callers pass only non-null tokens,
        /// since data.ToLower would throw on null.
        /// </summary>
        short ColorConverter(string data)
        {
            switch (data.ToLower())
            {
                case "lightgreen":
                    return 1;
                case "green":
                    return 2;
                case "blue":
                    return 3;
                case "red":
                    return 4;
                case "yellow":
                    return 5;
                case "orange":
                    return 6;
                case "cyan":
                    return 7;
                case "pink":
                    return 8;
                default:
                    return 2;
            }
        }
        /// <summary>
        /// Updates brightness, custom color, its enabled flag, and the mic-on and mic-mute colors,
        /// then notifies listeners once for all of them.
        /// </summary>
        public void ProcessDeviceLEDKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessDeviceLEDKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/device/leds/ring"]["brightness"] != null)
                {
                    // The explicit short conversion throws for a value that is not numeric or does
                    // not fit in a short, which skips the remaining LED fields and the trigger.
                    Tcc.LEDBrightness = (short)jObj["/api/device/leds/ring"]["brightness"];
                }
                // A missing "micCustom", "micOn" or "micMute" object leaves its stored values
                // unchanged, like any other missing field.
                if (jObj["/api/device/leds/ring"]["micCustom"]?["color"] != null)
                {
                    Tcc.LEDCustomColor = ColorConverter(jObj["/api/device/leds/ring"]["micCustom"]["color"].ToString());
                }
                if (jObj["/api/device/leds/ring"]["micCustom"]?["enabled"] != null)
                {
                    // If "enabled" is not a boolean, this cast throws after brightness and the
                    // custom color are already stored, so those change while the trigger is
                    // skipped.
                    if ((bool)jObj["/api/device/leds/ring"]["micCustom"]["enabled"] == true)
                    {
                        Tcc.LEDCustomColorActive = 1;
                    }
                    else
                    {
                        Tcc.LEDCustomColorActive = 0;
                    }
                }
                if (jObj["/api/device/leds/ring"]["micOn"]?["color"] != null)
                {
                    Tcc.LEDMicOnColor = ColorConverter(jObj["/api/device/leds/ring"]["micOn"]["color"].ToString());
                }
                if (jObj["/api/device/leds/ring"]["micMute"]?["color"] != null)
                {
                    Tcc.LEDMicMuteColor = ColorConverter(jObj["/api/device/leds/ring"]["micMute"]["color"].ToString());
                }
                Tcc.triggerDeviceLEDUpdate();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessDeviceLEDKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Stores the microphone peak as a whole number of decibels in AudioLeveldB.
        /// </summary>
        public void ProcessAudioInputsMicrophoneLevelKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioInputsMicrophoneLevelKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/inputs/microphone/level"]["peak"] != null)
                {
                    // The cast to int rounds a fractional peak, for example -12.7 becomes -13.
                    // Convert.ToInt16 then throws an OverflowException if the value is outside
                    // -32768..32767, and the trigger is skipped.
                    Tcc.AudioLeveldB = Convert.ToInt16((int)jObj["/api/audio/inputs/microphone/level"]["peak"]);
                }
                Tcc.triggerAudioInputsMicLevel();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioInputsMicrophoneLevelKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Sets AudioMute to 1 or 0 from the global output mute flag.
        /// </summary>
        public void ProcessAudioMuteKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioMuteKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/outputs/global/mute"]["enabled"] != null)
                {
                    if ((bool)jObj["/api/audio/outputs/global/mute"]["enabled"] == true)
                        Tcc.AudioMute = 1;
                    else
                        Tcc.AudioMute = 0;
                }
                // Runs whether or not "enabled" was present, so a message without it re-announces
                // the previous mute state.
                Tcc.triggerAudioMute();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioMuteKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Stores the analog output "gain" value in AudioAttenuationLevel.
        /// </summary>
        public void ProcessAudioOutputsLevelKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioOutputsLevelKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/outputs/analog"]["gain"] != null)
                {
                    // Uses the same int-then-Int16 conversion as the microphone peak, for example
                    // a gain of -6.4 becomes -6.
                    Tcc.AudioAttenuationLevel = Convert.ToInt16((int)jObj["/api/audio/outputs/analog"]["gain"]);
                }
                Tcc.triggerAudioOutputLevel();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioOutputsLevelKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Replaces the whole equalizer array with the gains from the message.
        /// </summary>
        public void ProcessAudioEqualizerKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioEqualizerKey jObj: {0}\n", jObj);
            try
            {
                if (jObj["/api/audio/equalizer"]["gains"] != null)
                {
                    // Each child of "gains" is cast to short, so [3, -2, 0] becomes a
                    // three-element short array; the result's length follows the message. ToArray
                    // forces every cast before the assignment, so one bad element throws and the
                    // old array stays in place.
                    Tcc.AudioEqLevels = jObj["/api/audio/equalizer"]["gains"].Select(x => (short)x).ToArray();
                }

                Tcc.triggerAudioEqLevels();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioEqualizerKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Reads the voice lift flag from the local Dante output object and stores it as 1 or 0.
        /// </summary>
        public void ProcessAudioVoiceLiftKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioVoiceLiftKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/outputs/dante/local"]["voiceLiftEnabled"] != null)
                {
                    if ((bool)jObj["/api/audio/outputs/dante/local"]["voiceLiftEnabled"] == true)
                        Tcc.VoiceLift = 1;
                    else
                        Tcc.VoiceLift = 0;
                }
                Tcc.triggerAudioVoiceLift();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioVoiceLiftKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Stores the beam source detection threshold as text, for example a numeric 3 becomes "3",
        /// so any parsing is left to the reader.
        /// </summary>
        public void ProcessAudioInputMicSensitivityKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioInputMicSensitivityKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/inputs/microphone/beam"]["sourceDetectionThreshold"] != null)
                {
                    Tcc.SensitivityThreshold = jObj["/api/audio/inputs/microphone/beam"]["sourceDetectionThreshold"].ToString();
                }
                Tcc.triggerSensitivityThreshold();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioInputMicSensitivityKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Stores beam azimuth and elevation as shorts, then notifies listeners once for both.
        /// </summary>
        public void ProcessAudioInputMicBeamKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioInputMicBeamKey jObj: {0}\n", jObj);

            try
            {
                if (jObj["/api/audio/inputs/microphone/beam/direction"]["azimuth"] != null)
                {
                    // Fractional angles are rounded by the int cast, for example 45.9 becomes 46.
                    Tcc.BeamAzimuth = Convert.ToInt16((int)jObj["/api/audio/inputs/microphone/beam/direction"]["azimuth"]);
                }
                // An elevation that fails to convert throws after azimuth is already written,
                // leaving a new azimuth with the old elevation and no trigger.
                if (jObj["/api/audio/inputs/microphone/beam/direction"]["elevation"] != null)
                {
                    Tcc.BeamElevation = Convert.ToInt16((int)jObj["/api/audio/inputs/microphone/beam/direction"]["elevation"]);
                }
                Tcc.triggerBeamDirection();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioInputMicBeamKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Copies the enabled flag of the first five exclusion zones into Tcc.ExclusionZone as 1 or
        /// 0, with no presence checks.
        /// </summary>
        public void ProcessAudioInputMicExclusionZonesKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioInputMicExclusionZonesKey jObj: {0}\n", jObj);

            try
            {
                // Expects an array of at least five zone objects, each with a boolean "enabled".
                // It writes indexes 0 to 4, so Tcc.ExclusionZone must hold at least five entries.
                // A shorter array throws at the first missing index after earlier zones are
                // stored, and any zones past the fifth are ignored.
                if ((bool)jObj["/api/audio/inputs/microphone/exclusionZones"][0]["enabled"] == true)
                    Tcc.ExclusionZone[0] = 1;
                else
                    Tcc.ExclusionZone[0] = 0;

                if ((bool)jObj["/api/audio/inputs/microphone/exclusionZones"][1]["enabled"] == true)
                    Tcc.ExclusionZone[1] = 1;
                else
                    Tcc.ExclusionZone[1] = 0;

                if ((bool)jObj["/api/audio/inputs/microphone/exclusionZones"][2]["enabled"] == true)
                    Tcc.ExclusionZone[2] = 1;
                else
                    Tcc.ExclusionZone[2] = 0;

                if ((bool)jObj["/api/audio/inputs/microphone/exclusionZones"][3]["enabled"] == true)
                    Tcc.ExclusionZone[3] = 1;
                else
                    Tcc.ExclusionZone[3] = 0;
                
                if ((bool)jObj["/api/audio/inputs/microphone/exclusionZones"][4]["enabled"] == true)
                    Tcc.ExclusionZone[4] = 1;
                else
                    Tcc.ExclusionZone[4] = 0;

                // Reached only when all five zones converted, so listeners never get a partial set
                // through this call.
                Tcc.triggerExclusionZones();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioInputMicExclusionZonesKey e.message: {0}\n", e.Message);
            }
        }
        /// <summary>
        /// Reduces the priority zones to one flag taken from the first zone only.
        /// </summary>
        public void ProcessAudioInputMicPriorityZonesKey(JObject jObj)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("ProcessAudioInputMicPriorityZonesKey jObj: {0}\n", jObj);

            try {
                // An empty or non-array value makes this index throw, which is caught below and
                // skips the trigger.
                if (jObj["/api/audio/inputs/microphone/priorityZones"][0]["enabled"] != null)
                {
                    if ((bool)jObj["/api/audio/inputs/microphone/priorityZones"][0]["enabled"] == true)
                        Tcc.PriorityZone = 1;
                    else
                        Tcc.PriorityZone = 0;
                }
                // Fires even when the first zone has no "enabled" field, in which case
                // PriorityZone keeps its previous value.
                Tcc.triggerPriorityZones();
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine("ProcessAudioInputMicPriorityZonesKey e.message: {0}\n", e.Message);
            }
        }
    }
}
