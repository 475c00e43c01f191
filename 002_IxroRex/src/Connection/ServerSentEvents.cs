/*
 * Keeps one long-lived server-sent event stream open to the device over HTTPS with Basic
 * credentials, and manages the subscription list tied to that stream's session. StartSubscriptions
 * opens the stream, reports the session up, and passes each JSON data line to ProcessFeedback.
 * When the stream ends or throws, it clears the session id and reports the session down. The
 * session id arrives separately through UpdateSessionIDEvent; its handler stores it and pushes the
 * default subscription list. Every other request method needs that id and skips its request while
 * it is null. Add and Remove re-read the device's list afterwards, which also resets the audio and
 * beam tracking flags on Tcc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Net;
using Newtonsoft.Json;
using IxroRex.JSON;
using IxroRex.Events;
using IxroRex.EventArguments;
using IxroRex.Commands;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace IxroRex.Connection
{
    public class ServerSentEvents
    {
        /// <summary>
        /// Null until the session-id event supplies one, and set back to null whenever the stream
        /// loop exits; every request method except StartSubscriptions checks it first.
        /// </summary>
        private string SessionUUID;
        /// <summary>
        /// Supplies the debug switch, and receives the tracking flags and trigger calls from
        /// GetSubscriptions.
        /// </summary>
        private TCC Tcc { get; set; }
        /// <summary>
        /// Receives each parsed JSON event, in stream order, on the read loop's task.
        /// </summary>
        private ProcessFeedback _feedback { get; set; }
        /// <summary>
        /// Told true once the stream response has a success status, and false on each of the three
        /// exits of StartSubscriptions.
        /// </summary>
        private UpdateSessionStatusEvent SessionStatusEvent { get; set; }
        private UpdateSessionIDEvent SessionIDEvent { get; set; }
        public string BaseURI = "";
        /// <summary>
        /// Sent as Basic credentials with the fixed user name api; for password x the header value
        /// is Basic followed by base64 of api:x, ASCII-encoded.
        /// </summary>
        public string Password = "";
        /// <summary>
        /// Holds quoted entries after BuildSubscriptions but plain paths after GetSubscriptions
        /// replaces it with the device's answer; BuildSubscriptions copes with both forms being
        /// mixed.
        /// </summary>
        private IList<string> SubscriptionList = new List<string>();

        public string DeviceName;
        public string DeviceLocation;
        public string DevicePosition;

        // Constructor
        public ServerSentEvents(TCC tcc, ProcessFeedback processFeedback, UpdateSessionStatusEvent sessionStatusEvent, UpdateSessionIDEvent sessionIDEvent)
        {
            Tcc = tcc;
            _feedback = processFeedback;
            SessionStatusEvent = sessionStatusEvent;
            SessionIDEvent = sessionIDEvent;
            // This subscription is the only way SessionUUID becomes non-null, so it must be in
            // place before the device publishes an id.
            SessionIDEvent.SessionIDUpdate += SessionIDEventUpdate;
        }

        // Update Session ID
        private void SessionIDEventUpdate(object sender, UpdateSessionIDEventArgs e)
        {
            if (Tcc._debug) CrestronConsole.PrintLine("e.StringData: {0}\n", e.SessionUUIDData);
            // Stored even when empty; only the subscription push below is gated on a non-empty
            // value.
            SessionUUID = e.SessionUUIDData;
            if (!string.IsNullOrEmpty(SessionUUID))
            {
                // Fire-and-forget: the discarded Task means the handler returns before the PUT
                // finishes, and any exception it throws is not observed here.
                _ = UpdateSubscriptions();
            }
        }

        // Start Subscription
        public async Task StartSubscriptions()
        {
            if (Tcc._debug) CrestronConsole.PrintLine("SSE StartSubscriptions\n");

            // Create an HttpClientHandler to bypass SSL
            HttpClientHandler handler = new HttpClientHandler()
            {
                 ClientCertificateOptions = ClientCertificateOption.Manual,
                 ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                 {
                    return true; // Bypass SSL
                 }
            };

            // The client and its handler live for the whole stream; disposing the client also
            // disposes the handler it was given.
            using (var client = new HttpClient(handler)) 
            {
                // The response stays open for as long as the device keeps sending, so the client
                // must not impose its own time limit on this request.
                client.Timeout = Timeout.InfiniteTimeSpan;
                // Set up the request
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://" + BaseURI + ":443/api/ssc/state/subscriptions");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                // Asks for an event stream, which the loop below reads as text one line at a time.
                request.Headers.Add("Accept", "text/event-stream");
                request.Headers.Add("Connection", "keep-alive");

                if (Tcc._debug) CrestronConsole.PrintLine("Sending Request");

                try
                {
                    // Receive Data
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("StartSubscriptions Request Sent\n");
                        // A non-success status throws here and lands in the general catch. That
                        // catch logs it and reports the session down, so the session is only
                        // marked up after this check passes.
                        response.EnsureSuccessStatusCode();

                        //Update State to true
                        SessionStatusEvent.UpdateSessionState(true);

                        // Read the Stream
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // Loops until the server closes the stream; each ReadLineAsync awaits
                            // the next line, so this task stays pending for the life of the
                            // connection.
                            while (!reader.EndOfStream)
                            {
                                // Read and Process the Data
                                string line = await reader.ReadLineAsync();

                                // If Data is being Stream
                                if (line.StartsWith("data:"))
                                {
                                    // Strips the prefix and surrounding whitespace, e.g. data:
                                    // {"a":1} yields {"a":1}. Other SSE fields, such as event: or
                                    // id:, and blank separator lines are ignored. Each data line
                                    // is parsed on its own rather than joined with the next.
                                    string eventData = line.Substring("data:".Length).Trim();

                                    // If the incoming packet Isn't Empty
                                    if (!string.IsNullOrEmpty(eventData))
                                    {
                                        // Debug: are we receiving anything at this point
                                        if (Tcc._debug) CrestronConsole.PrintLine("SSE Data: {0}\n", eventData);

                                        // Convert the Data (JSON) into a list
                                        if (JSONValidator.IsValidJson(eventData))
                                        {
                                            // Only lines that JSONValidator accepts reach here;
                                            // others are dropped without any log. The non-generic
                                            // call yields a JSON.NET token, used as dynamic.
                                            dynamic jsonValues = JsonConvert.DeserializeObject(eventData);
                                            // Runs synchronously inside the read loop, so a slow
                                            // handler delays reading the next line.
                                            _feedback.ProcessData(jsonValues);
                                        }
                                    }

                                }
                            }
                        }
                    }

                    // Debug
                    if (Tcc._debug) CrestronConsole.PrintLine("StartSubscriptions Request Ended\n");

                    //Update State after exiting the while loop
                    SessionUUID = null;
                    // Normal end of stream: with SessionUUID cleared, every request method skips
                    // its request until a new id arrives.
                    SessionStatusEvent.UpdateSessionState(false);

                }
                catch (IOException)
                {
                    // A dropped connection mid-read surfaces as IOException and is treated like a
                    // normal end, so nothing is written to the error log.
                    if (Tcc._debug) CrestronConsole.PrintLine("StartSubscriptions Request Ended\n");
                    SessionUUID = null;
                    SessionStatusEvent.UpdateSessionState(false);
                }
                catch (Exception e)
                {
                    // Log Error
                    ErrorLog.Error("StartSubscriptions e.message: {0}\n", e.Message);
                    // Printed whether or not debug is on; this path also covers a non-success
                    // status from EnsureSuccessStatusCode.
                    CrestronConsole.PrintLine("StartSubscriptions e.message: {0}\n", e.Message);
                    SessionUUID = null;
                    SessionStatusEvent.UpdateSessionState(false);
                }
            }
        }

        // Add to Subscription List
        public async Task AddSubscriptions(string command)
        {
            // Without a session id, the method returns a completed task and sends nothing.
            if (SessionUUID != null)
            {
                // Set up the PUT request
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL, but be cautious in production
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    // Add the subscription into a list
                    string Command;
                    // Sends a one-element JSON array, e.g. /api/device/leds/ring becomes
                    // ["/api/device/leds/ring"].
                    Command = "[" + FormatListItem(command) + "]";
                    if (Tcc._debug) CrestronConsole.PrintLine("Command: {0}\n", Command);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    HttpContent content = new StringContent(Command, Encoding.UTF8, "application/json");
                    // The session id is part of the path, so the change applies to this stream's
                    // session only.
                    string uri = "https://" + BaseURI + ":443/api/ssc/state/subscriptions/" + SessionUUID + "/add";
                    using (HttpResponseMessage response = await client.PutAsync(uri, content))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("Add response: {0}\n", response.StatusCode);
                        // Only 200 counts: any other status, including other 2xx codes, skips the
                        // refresh and is visible only in debug output.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            if (Tcc._debug) CrestronConsole.PrintLine("Add Success!\n");
                            // Re-reads the device's list so SubscriptionList and the Tcc tracking
                            // flags reflect the addition.
                            await GetSubscriptions();
                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }

        // Remove from Subscription List
        public async Task RemoveSubscriptions(string command)
        {
            if (SessionUUID != null)
            {
                // Set up the PUT request
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL, but be cautious in production
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    // Put the subscription into a list
                    string Command;
                    // Same one-element array format as AddSubscriptions, sent to the remove
                    // endpoint.
                    Command = "[" + FormatListItem(command) + "]";
                    if (Tcc._debug) CrestronConsole.PrintLine("Command: {0}\n", Command);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    HttpContent content = new StringContent(Command, Encoding.UTF8, "application/json");
                    string uri = "https://" + BaseURI + ":443/api/ssc/state/subscriptions/" + SessionUUID + "/remove";
                    using (HttpResponseMessage response = await client.PutAsync(uri, content))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("PUT response: {0}\n", response.StatusCode);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            if (Tcc._debug) CrestronConsole.PrintLine("PUT Success!\n");
                            // Refresh after removal; removing the mic level or beam direction path
                            // sets the matching Tcc flag to 0.
                            await GetSubscriptions();
                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }

        // Format command to attach quotation marks
        private string FormatListItem(string command)
        {
            // Strips every existing double quote before wrapping, so /x and "/x" both become "/x".
            // Quotes inside a path are lost, and a null command throws.
            command = command.Replace("\"", "");
            command = string.Format("\"{0}\"", command);

            return command;
        }

        // Builds an inclusive Command to send to the device to subscribe to state updates
        public string BuildSubscriptions()
        {
            // Build and add it the subscription list
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiDeviceSite))) { SubscriptionList.Add(FormatListItem(APICommands.apiDeviceSite)); }
            // Each default path is added in quoted form only when that quoted form is missing.
            // Paths already held from the device's list, such as mic level or beam direction, are
            // kept and sent too.
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiDeviceIdentification))) { SubscriptionList.Add(FormatListItem(APICommands.apiDeviceIdentification)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiDeviceState))) { SubscriptionList.Add(FormatListItem(APICommands.apiDeviceState)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiDeviceIdentity))) { SubscriptionList.Add(FormatListItem(APICommands.apiDeviceIdentity)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiFirmwareUpdateState))) { SubscriptionList.Add(FormatListItem(APICommands.apiFirmwareUpdateState)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiDeviceLED))) { SubscriptionList.Add(FormatListItem(APICommands.apiDeviceLED)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioOutputsLevel))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioOutputsLevel)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioMute))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioMute)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioEqualizer))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioEqualizer)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioVoiceLift))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioVoiceLift)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioInputMicSensitivity))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioInputMicSensitivity)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioInputMicExclusionZones))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioInputMicExclusionZones)); }
            if (!SubscriptionList.Contains(FormatListItem(APICommands.apiAudioInputMicPriorityZones))) { SubscriptionList.Add(FormatListItem(APICommands.apiAudioInputMicPriorityZones)); }

            // Join all the entries in .. the list together, each quoted once (the device's list read back holds plain paths)
            string joinedList = string.Join(",", SubscriptionList.Select(FormatListItem).Distinct());
            // Two entries give ["/a","/b"]; the defaults above ensure the list is never empty
            // here.
            joinedList = "[" + joinedList + "]";

            if (Tcc._debug) CrestronConsole.PrintLine("joinedList: {0}\n", joinedList);

            // Return the newly structured list
            return joinedList;
        }

        // Update Subscription List
        public async Task UpdateSubscriptions()
        {
            // Sends the full list to the session URL rather than a single add or remove.
            if (SessionUUID != null)
            {
                // Set up the PUT request
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    string subscribeList;

                    // Also writes the defaults into SubscriptionList as a side effect.
                    subscribeList = BuildSubscriptions();

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    HttpContent content = new StringContent(subscribeList, Encoding.UTF8, "application/json");
                    string uri = "https://" + BaseURI + ":443/api/ssc/state/subscriptions/" + SessionUUID;
                    using (HttpResponseMessage response = await client.PutAsync(uri, content))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("Update response: {0}\n", response.StatusCode);
                        // Unlike Add and Remove, success here does not call GetSubscriptions, so
                        // SubscriptionList and the Tcc flags are not refreshed from the device.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            if (Tcc._debug) CrestronConsole.PrintLine("Update Success!\n");
                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }

        // Current Subscription List on device
        public async Task GetSubscriptions()
        {
            if (SessionUUID != null)
            {
                // Create an HttpClientHandler to bypass SSL
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL, but be cautious in production
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    string uri = "https://" + BaseURI + ":443/api/ssc/state/subscriptions/" + SessionUUID;
                    using (HttpResponseMessage response = await client.GetAsync(uri))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("GetSubscriptions response: {0}\n", response.StatusCode);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string responseBody = await response.Content.ReadAsStringAsync();
                            try
                            {
                                // The list object is then replaced outright by the deserialized
                                // one, which holds plain unquoted paths.
                                SubscriptionList.Clear();
                                // If the body is not a JSON string array, the catch below runs.
                                // The list stays empty from the Clear, and the tracking flags are
                                // left as they were.
                                SubscriptionList = JsonConvert.DeserializeObject<List<string>>(responseBody);

                                foreach (var item in SubscriptionList)
                                {
                                    if (Tcc._debug) CrestronConsole.PrintLine("GetSubscriptions item: {0}\n", item);
                                }

                                // Audio Tracking
                                if (SubscriptionList.Contains(APICommands.apiAudioInputsMicLevel))
                                {
                                    // Contains compares the plain path, which matches the device's
                                    // unquoted entries: 1 when subscribed, 0 otherwise.
                                    Tcc.AudioTracking = 0x01;
                                }
                                else
                                {
                                    Tcc.AudioTracking = 0x00;
                                }
                                // Called in both cases, so Tcc acts on the new flag whether it
                                // turned on or off.
                                Tcc.triggerAudioInputsMicLevel();

                                // Beam Position Tracking
                                if (SubscriptionList.Contains(APICommands.apiAudioInputMicBeam))
                                {
                                    Tcc.PositionTracking = 0x01;
                                }
                                else
                                {
                                    Tcc.PositionTracking = 0x00;
                                }
                                // Same pattern as the audio flag, driven by the beam direction
                                // path.
                                Tcc.triggerBeamDirection();
                            }
                            catch (Exception e)
                            {
                                // Parse failures are only visible with debug on.
                                if (Tcc._debug) CrestronConsole.PrintLine("GetSubscriptions e.Message: {0}\n", e.Message);
                            }

                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }

        // Stop Subscription
        public async Task StopSubscriptions()
        {
            // Deletes the session on the device but leaves SessionUUID and the reported state
            // alone; those change only when the StartSubscriptions loop exits.
            if (SessionUUID != null)
            {
                // Create an HttpClientHandler to bypass SSL
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL, but be cautious in production
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    string uri = "https://" + BaseURI + ":443/api/ssc/state/subscriptions/" + SessionUUID;
                    using (HttpResponseMessage response = await client.DeleteAsync(uri))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("DELETE response: {0}\n", response.StatusCode);
                        // A failed delete is not reported beyond debug output.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            if (Tcc._debug) CrestronConsole.PrintLine("DELETE Success!\n");
                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }

        // PUT Command for any feature/function
        public async Task ChangeData(string command, string body)
        {
            // Logged before the session check, so the body prints even when no request is sent.
            if (Tcc._debug) CrestronConsole.PrintLine("ChangeData Body: " + body + "\n");

            // Requires a live session even though the URL below does not include the session id.
            if (SessionUUID != null)
            {
                // Set up the PUT request
                HttpClientHandler handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return true; // Bypass SSL
                    }
                };
                using (HttpClient client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + Password)));
                    HttpContent content = new StringContent(body, Encoding.UTF8, "application/json");
                    string uri = "https://" + BaseURI + ":443" + command;
                    using (HttpResponseMessage response = await client.PutAsync(uri, content))
                    {
                        if (Tcc._debug) CrestronConsole.PrintLine("ChangeData response: {0}\n", response.StatusCode);
                        // Only 200 logs success; a failure is neither thrown nor returned to the
                        // caller.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            if (Tcc._debug) CrestronConsole.PrintLine("ChangeData Success!\n");
                        }
                    }

                    client.Dispose();
                }
            }
            else { }
        }
    }
}
