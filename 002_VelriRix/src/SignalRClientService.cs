/*
 * Keeps a SignalR connection to a hub and answers the commands the hub pushes to this connector.
 * The workspace id goes into the connection's query string as "connector-" followed by the id, and
 * a proxy for "solriLorHub" is created in the constructor. RegisterHandlers is meant to be called
 * before Start. Start hooks the lifecycle events, then StartConnection retries every five seconds
 * until it connects. After a later close, a random delay is followed by exponentialBackoffStart,
 * and the starting flag stops a failed attempt's own close from launching a second retry chain.
 * Each push is routed by type to an AutoCount or SQL Accounting manager, and a PushResponse
 * carrying the request id is sent back.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelriRix
{
    public class SignalRClientService
    {
        NLog.Logger logger;

        private HubConnection hubConnection;

        private IHubProxy hubProxy;

        // True while a start and its retries go on: a failed start closes the connection too, and must not start more retries.
        private bool starting;

        public SignalRClientService(string hubUrl, string workspaceId)
        {
            hubConnection = new HubConnection(hubUrl, new Dictionary<string, string> { { "Workspace", "connector-" + workspaceId } });
            hubProxy = hubConnection.CreateHubProxy("solriLorHub");

            logger = NLog.LogManager.GetCurrentClassLogger();
        }

        // Exponential backoff implementation
        private async Task exponentialBackoffStart(int retryCount = 0)
        {
            // Maximum retry attempts
            if (retryCount >= 10)
            {
                // Reached after ten failed attempts (retryCount 0 through 9), which have waited
                // 1+2+…+512 = 1023 seconds in all; clearing the flag lets a later close start a
                // fresh chain.
                starting = false;
                this.logger.Error("Maximum retry attempts reached. Connection to SignalR Hub failed.");
                return;
            }

            starting = true;
            try
            {
                await hubConnection.Start();
                starting = false;
                this.logger.Info("Connected to the SignalR Hub.");
            }
            catch (Exception)
            {
                // Calculate wait time (e.g., 2^retryCount seconds)
                int waitTime = (int)Math.Pow(2, retryCount) * 1000;

                // With retryCount 3, waitTime is 8000 ms and the log says 8 seconds. The flag
                // stays true through the wait, so closes raised by the failed attempt are ignored.
                this.logger.Warn($"Connection attempt {retryCount} failed. Retrying in {waitTime / 1000} seconds.");

                // Wait before retrying
                await Task.Delay(waitTime);

                // Retry with incremented retryCount
                await exponentialBackoffStart(retryCount + 1);
            }
        }

        // Start the SignalR connection
        public async Task Start()
        {
            // Subscribe to connection lifecycle events for logging and recovery.
            hubConnection.Reconnected += () =>
            {
                this.logger.Info("Reconnected to the SignalR Hub.");
            };

            hubConnection.Reconnecting += () =>
            {
                this.logger.Info("Reconnecting to the SignalR Hub...");
            };

            // Random.Next(0, 5) yields 0 to 4, so the delay is 0 to 4 whole seconds, which spreads
            // reconnects from many connectors.
            hubConnection.Closed += async () =>
            {
                if (starting) return;
                this.logger.Warn("Disconnected from the SignalR Hub. Attempting to reconnect...");
                // Add random delay before retrying connection
                await Task.Delay(new Random().Next(0, 5) * 1000);
                await exponentialBackoffStart();
            };

            // Start the initial connection
            await StartConnection();
        }

        /// <summary>
        /// Unlike the backoff path, this has no attempt limit or growing delay. Each retry awaits
        /// the next, so Start completes only once a connection succeeds.
        /// </summary>
        private async Task StartConnection()
        {
            starting = true;
            try
            {
                await hubConnection.Start();
                starting = false;
                this.logger.Info("Connected to the SignalR Hub.");
            }
            catch (Exception ex)
            {
                this.logger.Error("Cannot connect to SignalR Hub: " + ex.Message + ". Retrying...");
                await Task.Delay(5000); // Retry every 5 seconds
                await StartConnection();
            }
        }

        // Register handlers for commands the server pushes to this connector.
        public void RegisterHandlers()
        {
            hubProxy.On<string>("connectorPush", async message =>
            {
                this.logger.Debug("connectorPush received: " + message);

                // The message is parsed before the try because the catch needs payload's id to
                // reply, so a message that is not JSON gets no PushResponse.
                JObject payload = JObject.Parse(message);
                try
                {
                    var setup = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json")));
                    // Only the type "autocount" selects AutoCountServers; any other value, or
                    // none, selects SQLAccountingServers. setup.json is read from the application
                    // base folder on every push.
                    var servers = setup[payload["payload"]["type"]?.ToString() == "autocount" ? "AutoCountServers" : "SQLAccountingServers"] as JArray;

                    // Use the first configured server unless payload.name selects another one by name.
                    var serverConfig = servers[0] as JObject;
                    var serverName = payload["payload"]["name"]?.ToString();
                    if (!string.IsNullOrEmpty(serverName))
                    {
                        // First throws when no entry has that name, and servers[0] throws on an
                        // empty array; both reach the catch below and are answered as errors.
                        serverConfig = servers.First(x => x["name"]?.ToString() == serverName) as JObject;
                    }

                    object result;
                    if (payload["payload"]["type"]?.ToString() == "autocount")
                    {
                        var mgr = new Business.AutoCount.AutoCountManager();
                        result = await mgr.Execute(serverConfig, payload["payload"]["payload"] as JObject);
                    }
                    else
                    {
                        var mgr = new Business.SQLAccounting.SQLAccountManager();
                        // For {"id":"7","payload":{"type":"sql","payload":{…}}}, the first
                        // SQLAccountingServers entry and the inner payload object go to
                        // ExecuteOld.
                        result = await mgr.ExecuteOld(serverConfig, payload["payload"]["payload"] as JObject);
                    }
                    JObject jsonResult = null;
                    // A null result is sent as a null result rather than as an error.
                    if (result != null)
                    {
                        jsonResult = JObject.FromObject(result);
                    }

                    await hubProxy.Invoke("PushResponse", new { id = payload["id"].ToString(), result = jsonResult });
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The error reply carries the full exception text with error set to true;
                        // if this send also fails, the failure is only logged.
                        await hubProxy.Invoke("PushResponse", new { id = payload["id"].ToString(), error = true, result = ex.ToString() });
                    }
                    catch (Exception innerEx)
                    {
                        this.logger.Error($"connectorPush error: {innerEx}");
                    }
                }
            });
        }
    }

}
