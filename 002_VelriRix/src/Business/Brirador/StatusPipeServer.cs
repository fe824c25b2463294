/*
 * Serves a local named pipe on which each connection carries one JSON request line in and one JSON
 * reply line out, plus a client that makes one such exchange. Start runs an accept loop that
 * creates a fresh server instance per caller and hands each connected stream to a background task;
 * HandleAsync reads the line and branches on its "op" value. Anyone the pipe's ACL admits may ask
 * for status, while check, pause and resume first confirm through impersonation that the caller is
 * an administrator. The cancellation source is shared: Dispose cancels it to end the accept wait,
 * and the same token is passed to host.CheckAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// The service's local side. One JSON line each way per connection.
    /// </summary>
    /// <remarks>
    /// Authenticated Users may read and write the pipe, <c>NT AUTHORITY\NETWORK</c> is denied outright, and
    /// Administrators, SYSTEM and the account it is serving from keep full control.
    /// </remarks>
    public sealed class StatusPipeServer : IDisposable
    {
        public const string PipeName = "VelriRix";

        /// <summary>The most of a request that is read.</summary>
        private const int MaxRequestBytes = 4096;

        /// <summary>
        /// Passed to host.CheckAsync as its time limit when an administrator asks for a check.
        /// </summary>
        private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(90);

        private readonly AgentHost host;
        private readonly Logger logger;
        /// <summary>
        /// Set only by Start; Dispose uses a null-conditional wait, so disposing a server that
        /// never started does not throw.
        /// </summary>
        private Task loop;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public StatusPipeServer(AgentHost host, Logger logger)
        {
            this.host = host;
            this.logger = logger;
        }

        public void Start()
        {
            // The accept loop runs on the thread pool, so Start returns at once.
            loop = Task.Run(() => ServeAsync(stopping.Token));
        }

        private async Task ServeAsync(CancellationToken cancellationToken)
        {
            // Every pass creates a new server instance; MaxAllowedServerInstances lets earlier
            // connections stay open in their handler tasks while the next instance listens.
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    try
                    {
                        // The input buffer matches MaxRequestBytes, the most ReadLineAsync
                        // accepts, and the output buffer is 64 KiB for status replies.
                        pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MaxRequestBytes, 64 * 1024, Security());
                    }
                    catch (Exception unsupported) when (unsupported is PlatformNotSupportedException || unsupported is NotImplementedException)
                    {
                        // Mono has no pipe ACLs: the pipe opens with the platform's own permissions.
                        pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MaxRequestBytes, 64 * 1024, null);
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("Brirador: the status pipe could not be opened (" + exception.GetType().Name + "); the connector window cannot show live status.");
                    // Failing to create the pipe ends the loop for good; there is no retry.
                    break;
                }

                try
                {
                    // Cancellation from Dispose surfaces here as OperationCanceledException and
                    // ends the loop.
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    break;
                }
                catch (IOException)
                {
                    // An IOException while waiting drops only this instance, and the loop listens
                    // again on a new one.
                    pipe.Dispose();
                    continue;
                }

                // The task owns the stream and disposes it; the loop does not await it, so several
                // callers can be served at the same time.
                NamedPipeServerStream connected = pipe;
                _ = Task.Run(async () =>
                {
                    using (connected)
                    {
                        try
                        {
                            await HandleAsync(connected).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // Any failure inside one exchange, such as a caller that disconnects
                            // mid-reply, is logged at Debug and affects no other connection.
                            logger.Debug("Brirador: a status pipe caller went away (" + exception.GetType().Name + ").");
                        }
                    }
                });
            }
        }

        private async Task HandleAsync(NamedPipeServerStream pipe)
        {
            string request = await ReadLineAsync(pipe).ConfigureAwait(false);
            JObject parsed = null;
            try
            {
                // A request that fails to parse, or parses to something other than a JSON object,
                // leaves parsed null and is answered with unknown_op.
                parsed = BriradorAgentConfig.ParseJson(request) as JObject;
            }
            catch (JsonException)
            {
            }
            string operation = parsed == null ? null : (string)parsed["op"];
            JObject reply;
            if (operation == "status")
            {
                reply = Status(host);
            }
            else if (operation == "check")
            {
                // Administrator status is checked before host.CheckAsync runs, so a
                // non-administrator never starts a check.
                if (!IsAdministrator(pipe))
                {
                    reply = new JObject { ["error"] = "administrator_required", ["message"] = "Only an administrator can check the connector." };
                }
                else
                {
                    // The status is built after the check finishes, so the reply shows state as it
                    // stands afterwards, with each workspace's results attached under "check".
                    Dictionary<string, JArray> results = await host.CheckAsync(CheckTimeout, stopping.Token).ConfigureAwait(false);
                    reply = Status(host);
                    foreach (JObject workspace in ((JArray)reply["workspaces"]).OfType<JObject>())
                    {
                        JArray connections;
                        // A workspace without an id is looked up as the empty string, because a
                        // Dictionary lookup throws on a null key.
                        if (results.TryGetValue(((string)workspace["workspaceId"]) ?? string.Empty, out connections))
                        {
                            workspace["check"] = connections;
                        }
                    }
                }
            }
            else if (operation == "pause" || operation == "resume")
            {
                if (!IsAdministrator(pipe))
                {
                    reply = new JObject { ["error"] = "administrator_required", ["message"] = "Only an administrator can pause the connector." };
                }
                else if (operation == "pause")
                {
                    // Only an integer JSON value is used; anything else falls back to the default.
                    // The clamp keeps the pause between 1 and 1440 minutes: 0 becomes 1, 30 stays
                    // 30, 5000 becomes 1440.
                    int minutes = parsed["minutes"] != null && parsed["minutes"].Type == JTokenType.Integer ? (int)parsed["minutes"] : WorkspacePause.DefaultMinutes;
                    host.Pause(TimeSpan.FromMinutes(Math.Max(1, Math.Min(minutes, 1440))));
                    reply = new JObject { ["ok"] = true };
                }
                else
                {
                    host.Resume();
                    reply = new JObject { ["ok"] = true };
                }
            }
            else
            {
                reply = new JObject { ["error"] = "unknown_op", ["message"] = "Ask for status, check, pause or resume." };
            }

            // The newline terminates the reply, which is what the client's ReadLine waits for.
            byte[] payload = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None) + "\n");
            await pipe.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
            await pipe.FlushAsync().ConfigureAwait(false);
            try
            {
                // Waits until the caller has read the whole reply, so disposing the stream
                // afterwards does not cut it off; platforms without this call, or a caller already
                // gone, are ignored.
                pipe.WaitForPipeDrain();
            }
            catch (Exception exception) when (exception is IOException || exception is PlatformNotSupportedException)
            {
            }
        }

        /// <summary>True when the caller at the other end of the pipe runs as an administrator.</summary>
        private static bool IsAdministrator(NamedPipeServerStream pipe)
        {
            bool administrator = false;
            // RunAsClient runs the delegate under the connected caller's identity; the result
            // leaves it only through the captured local.
            pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                // The caller's token is in force here, so an administrator who is not elevated does not count.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }));
            return administrator;
        }

        public static JObject Status(AgentHost host)
        {
            // Timestamps are written with the round-trip "o" format, or as null when unset.
            DateTime? paused = host.PausedUntilUtc;
            // For a workspace whose Databases is set, a second object holding kind and databases
            // is passed to JsonParts.With with the main one; otherwise null is passed.
            return new JObject
            {
                ["fingerprint"] = host.Fingerprint,
                ["baseUrl"] = host.BaseUrl,
                ["pausedUntilUtc"] = paused.HasValue ? paused.Value.ToString("o") : null,
                ["workspaces"] = new JArray(host.Snapshot().Select(w => (object)JsonParts.With(new JObject
                {
                    ["workspaceId"] = w.WorkspaceId,
                    ["workspaceName"] = w.WorkspaceName,
                    ["baseUrl"] = w.BaseUrl,
                    ["book"] = w.Book == null ? null : w.Book.ToJson(),
                    ["state"] = w.State,
                    ["pausedUntilUtc"] = w.PausedUntilUtc.HasValue ? w.PausedUntilUtc.Value.ToString("o") : null,
                    ["problem"] = w.Problem,
                    ["lastContactUtc"] = w.LastContactUtc.HasValue ? w.LastContactUtc.Value.ToString("o") : null,
                    ["connections"] = new JArray(w.Connections.Cast<object>().ToArray()),
                    ["writes"] = w.Writes == null ? null : new JArray(w.Writes.Cast<object>().ToArray()),
                    ["allowWrites"] = w.AllowWrites,
                    ["requestedWrites"] = w.RequestedWrites == null ? null : new JArray(w.RequestedWrites.Cast<object>().ToArray()),
                    ["readTables"] = w.ReadTables == null ? null : new JArray(w.ReadTables.Cast<object>().ToArray()),
                    ["requestedTables"] = w.RequestedTables == null ? null : new JArray(w.RequestedTables.Cast<object>().ToArray()),
                    ["activity"] = new JArray(w.Activity.Select(a => (object)a.ToJson()).ToArray()),
                }, w.Databases == null ? null : new JObject
                {
                    ["kind"] = w.Kind,
                    ["databases"] = new JArray(w.Databases.Select(d => (object)d.ToStatusJson()).ToArray()),
                })).ToArray()),
            };
        }

        private static PipeSecurity Security()
        {
            PipeSecurity security = new PipeSecurity();
            // An explicit deny outranks the allow entries below, so a caller whose token carries
            // the network SID is refused even though it is also an authenticated user.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            // Authenticated users get read and write only, enough to send a request and read the
            // reply.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                // The serving account keeps full control, which includes creating further
                // instances of the same pipe name for the next connection.
                security.AddAccessRule(new PipeAccessRule(current.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            return security;
        }

        private static async Task<string> ReadLineAsync(Stream stream)
        {
            // A request is capped at MaxRequestBytes: with 5000 bytes and no newline, reading
            // stops at 4096 and the rest is never read.
            byte[] buffer = new byte[MaxRequestBytes];
            int length = 0;
            while (length < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer, length, buffer.Length - length).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                length += read;
                // Reading stops at the first newline anywhere in the bytes received so far, even
                // if it arrived in the middle of a chunk.
                if (Array.IndexOf(buffer, (byte)'\n', 0, length) >= 0)
                {
                    break;
                }
            }
            string text = Encoding.UTF8.GetString(buffer, 0, length);
            int end = text.IndexOf('\n');
            // Without a newline, for example when the caller closes early, everything received is
            // returned as the line.
            return end < 0 ? text : text.Substring(0, end);
        }

        public void Dispose()
        {
            // Cancelling ends the accept wait; the loop gets up to two seconds to exit, and
            // handler tasks already running are not waited for.
            stopping.Cancel();
            try
            {
                loop?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
            }
            stopping.Dispose();
        }
    }

    /// <summary>What an interactive session asks the service: one line out, one line back.</summary>
    public static class StatusPipeClient
    {
        /// <summary>
        /// The timeout limits only the connect; any failure, including no running service, a
        /// timeout or an unparsable reply, returns null.
        /// </summary>
        public static JObject Ask(JObject request, int timeoutMilliseconds = 1500)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", StatusPipeServer.PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMilliseconds);
                    byte[] payload = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
                    pipe.Write(payload, 0, payload.Length);
                    pipe.Flush();
                    using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8))
                    {
                        // Reads exactly one line, matching the single newline-terminated reply the
                        // server writes.
                        string line = reader.ReadLine();
                        return line == null ? null : BriradorAgentConfig.ParseJson(line) as JObject;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
