// Stand-in for the microphone device's HTTPS state API, which these machines lack: it keeps the
// state given in a JSON file (API path -> value), streams a session's subscribed paths as
// server-sent events, and takes subscription changes and PUT commands. Not the device's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public static class DeviceStandIn
{
    class Session
    {
        public readonly string Id = Guid.NewGuid().ToString();
        public readonly List<string> Paths = new List<string>();
        public readonly Channel<string> Events = Channel.CreateUnbounded<string>();
    }

    // Usage: Device <password> <state file>
    public static void Main(string[] args)
    {
        Build(args[0], args[1]).Run();
    }

    public static WebApplication Build(string password, string statePath)
    {
        JsonObject state = JsonNode.Parse(File.ReadAllText(statePath)).AsObject();
        Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        object sync = new object();

        RSA key = RSA.Create(2048);
        X509Certificate2 certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
        WebApplication app = builder.Build();
        CancellationToken stopping = app.Lifetime.ApplicationStopping;

        string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + password));
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != expected)
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });

        // Sends the path's current value to the session (the caller holds the lock).
        void Send(Session session, string path)
        {
            if (state[path] != null)
                session.Events.Writer.TryWrite(new JsonObject { [path] = state[path].DeepClone() }.ToJsonString());
        }

        void Subscribe(Session session, List<string> paths)
        {
            foreach (string path in paths)
            {
                if (!session.Paths.Contains(path))
                {
                    session.Paths.Add(path);
                    Send(session, path);
                }
            }
        }

        // Runs the change on the session under the lock: 404 for an unknown id, 400 when the body is not a list of paths.
        async Task<IResult> Change(string id, HttpRequest request, Action<Session, List<string>> change)
        {
            List<string> paths;
            try { paths = await JsonSerializer.DeserializeAsync<List<string>>(request.Body); }
            catch (JsonException) { paths = null; }
            lock (sync)
            {
                if (!sessions.TryGetValue(id, out Session session)) return Results.NotFound();
                if (paths == null) return Results.BadRequest();
                change(session, paths);
                return Results.Ok();
            }
        }

        app.MapGet("/api/ssc/state/subscriptions", async (HttpContext context) =>
        {
            Session session = new Session();
            lock (sync) sessions[session.Id] = session;
            session.Events.Writer.TryWrite(new JsonObject { ["sessionUUID"] = session.Id }.ToJsonString());
            context.Response.ContentType = "text/event-stream";
            using CancellationTokenSource ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
            try
            {
                await foreach (string data in session.Events.Reader.ReadAllAsync(ended.Token))
                {
                    await context.Response.WriteAsync("data: " + data + "\n\n", ended.Token);
                    await context.Response.Body.FlushAsync(ended.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (sync) sessions.Remove(session.Id);
            }
        });

        app.MapPut("/api/ssc/state/subscriptions/{id}", (string id, HttpRequest request) => Change(id, request, (session, paths) =>
        {
            session.Paths.RemoveAll(path => !paths.Contains(path));
            Subscribe(session, paths);
        }));

        app.MapPut("/api/ssc/state/subscriptions/{id}/add", (string id, HttpRequest request) => Change(id, request, Subscribe));

        app.MapPut("/api/ssc/state/subscriptions/{id}/remove", (string id, HttpRequest request) =>
            Change(id, request, (session, paths) => session.Paths.RemoveAll(paths.Contains)));

        app.MapGet("/api/ssc/state/subscriptions/{id}", (string id) =>
        {
            lock (sync)
                return sessions.TryGetValue(id, out Session session) ? Results.Json(session.Paths.ToArray()) : Results.NotFound();
        });

        app.MapDelete("/api/ssc/state/subscriptions/{id}", (string id) =>
        {
            lock (sync)
            {
                if (!sessions.Remove(id, out Session session)) return Results.NotFound();
                session.Events.Writer.Complete();
                return Results.Ok();
            }
        });

        // Any other path: merge the body's object into the stored value and tell the subscribed sessions.
        app.MapPut("/api/{**rest}", async (string rest, HttpRequest request) =>
        {
            string path = "/api/" + rest;
            JsonObject body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            lock (sync)
            {
                if (state[path] == null) return Results.NotFound();
                if (body == null || !(state[path] is JsonObject stored)) return Results.BadRequest();
                foreach (KeyValuePair<string, JsonNode> field in body)
                    stored[field.Key] = field.Value?.DeepClone();
                foreach (Session session in sessions.Values)
                    if (session.Paths.Contains(path)) Send(session, path);
                return Results.Ok();
            }
        });

        return app;
    }
}
