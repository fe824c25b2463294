using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>The answer to a pairing request.</summary>
    public sealed class PairingResult
    {
        /// <summary>True when Brirador accepted the request.</summary>
        public bool Ok { get; set; }

        /// <summary>The workspace the agent has joined.</summary>
        public string WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public string AgentId { get; set; }

        public string Kind { get; set; }

        /// <summary>The delivery token returned with the pairing answer.</summary>
        public string Token { get; set; }

        /// <summary>The same fingerprint Brirador shows its operator.</summary>
        public string Fingerprint { get; set; }

        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>The workspace a pairing code stands for, read without making a request.</summary>
    public sealed class PairingCheck
    {
        public const string JoinAutoCount = "autocount";
        public const string JoinSqlAccount = "sqlaccount";
        public const string JoinDatabase = "database";

        /// <summary>True when Brirador recognised the code.</summary>
        public bool Ok { get; set; }
        public string WorkspaceName { get; set; }

        public string Kind { get; set; }

        /// <summary>For a database, "sqlserver" or "firebird". Empty for a book.</summary>
        public string Engine { get; set; }

        /// <summary>For a database, "autocount" or "sqlaccount". Empty for a book.</summary>
        public string Product { get; set; }

        /// <summary>True when the code's host does not answer "check my code" at all, so the
        /// notice pairs instead - an older Brirador.</summary>
        public bool NotSupported { get; set; }

        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>The connection_type to pair with, or null when the code's workspace takes
        /// no agent - or when Brirador does not know what it is.</summary>
        public string JoinKind
        {
            get
            {
                if (!Ok)
                {
                    return null;
                }
                if (Kind == PairingCheck.JoinAutoCount)
                {
                    return PairingCheck.JoinAutoCount;
                }
                if (Kind == "database")
                {
                    if (Product == PairingCheck.JoinSqlAccount)
                    {
                        return PairingCheck.JoinSqlAccount;
                    }
                    if (Product == null || Product == PairingCheck.JoinAutoCount)
                    {
                        return PairingCheck.JoinDatabase;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Joins an agent to a workspace with a pairing code.
    /// </summary>
    public static class PairingClient
    {
        public const string UnsupportedWindowsMessage =
            "This version of Windows cannot make a secure connection to Brirador. VelriRix needs Windows 10 or Windows Server 2016, or later.";

        /// <summary>Join a book as its settlement agent.</summary>
        public static Task<PairingResult> PairAsync(string baseUrl, string proxy, string typedCode, AgentKey key,
            string agentId, BookRef book, CancellationToken cancellationToken)
        {
            return PairAsync(baseUrl, proxy, typedCode, key, agentId, "book", book.ToJson(), cancellationToken);
        }

        /// <summary>Join a database as the source of its book agent.</summary>
        public static Task<PairingResult> PairDatabaseAsync(string baseUrl, string proxy, string typedCode, AgentKey key,
            string agentId, DatabaseRef database, CancellationToken cancellationToken)
        {
            return PairAsync(baseUrl, proxy, typedCode, key, agentId, "source", database.ToSourceJson(), cancellationToken);
        }

        private static async Task<PairingResult> PairAsync(string baseUrl, string proxy, string typedCode, AgentKey key,
            string agentId, string offerName, JObject offer, CancellationToken cancellationToken)
        {
            var code = AgentKey.NormalizePairingCode(typedCode);
            if (code == null)
            {
                return new PairingResult
                {
                    ErrorCode = "invalid_code",
                    ErrorMessage = "A code has 9 letters and digits, like 4K7-QM2-XP9."
                };
            }

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            var pairedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = new JObject
            {
                ["code"] = code,
                ["agentId"] = agentId,
                ["machineName"] = Environment.MachineName,
                ["agentVersion"] = MailboxClient.AgentVersion,
                ["agentKey"] = key.ToJwk(),
                ["timestamp"] = pairedAt,
                ["signature"] = key.SignPair(code, agentId, pairedAt),
                [offerName] = offer
            };

            try
            {
                using (var http = new HttpClient(MailboxClient.CreateHandler(proxy)) { Timeout = TimeSpan.FromSeconds(30) })
                using (var content = new StringContent(request.ToString(Formatting.None), new UTF8Encoding(false), "application/json"))
                using (var response = await http.PostAsync(baseUrl.TrimEnd('/') + "/api/connector/pair", content, cancellationToken).ConfigureAwait(false))
                {
                    var data = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject answer = null;
                    try { answer = BriradorAgentConfig.ParseJson(data) as JObject; } catch (JsonException) { }

                    if (!response.IsSuccessStatusCode || answer == null)
                    {
                        return new PairingResult
                        {
                            ErrorCode = answer != null && answer["error"] != null ? (string)answer["error"] : "http_" + (int)response.StatusCode,
                            ErrorMessage = answer != null && answer["message"] != null ? (string)answer["message"] : "Brirador answered HTTP " + (int)response.StatusCode + "."
                        };
                    }

                    return new PairingResult
                    {
                        Ok = true,
                        WorkspaceId = answer["workspaceId"] == null ? null : Convert.ToString(((JValue)answer["workspaceId"]).Value, CultureInfo.InvariantCulture),
                        WorkspaceName = (string)answer["workspaceName"],
                        AgentId = (string)answer["agentId"],
                        Kind = (string)answer["kind"],
                        Token = (string)answer["token"],
                        Fingerprint = (string)answer["fingerprint"]
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                return new PairingResult { ErrorCode = "network", ErrorMessage = NetworkErrorMessage(ex, IsWindows10OrLater()) };
            }
            catch (TaskCanceledException)
            {
                return new PairingResult { ErrorCode = "network", ErrorMessage = "Brirador did not answer in time." };
            }
        }

        /// <summary>
        /// What the pairing code stands for, so the setup page can say whose book this PC is
        /// about to keep before there is anything to confirm.
        /// </summary>
        public static async Task<PairingCheck> CheckAsync(string baseUrl, string proxy, string typedCode, CancellationToken cancellationToken)
        {
            var code = AgentKey.NormalizePairingCode(typedCode);
            if (code == null)
            {
                return new PairingCheck { ErrorCode = "invalid_code", ErrorMessage = "A code has 9 letters and digits, like 4K7-QM2-XP9." };
            }

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            var request = new JObject
            {
                ["code"] = code,
                ["machineName"] = Environment.MachineName,
                ["agentVersion"] = MailboxClient.AgentVersion
            };

            try
            {
                using (var http = new HttpClient(MailboxClient.CreateHandler(proxy)) { Timeout = TimeSpan.FromSeconds(30) })
                using (var content = new StringContent(request.ToString(Formatting.None), new UTF8Encoding(false), "application/json"))
                using (var response = await http.PostAsync(baseUrl.TrimEnd('/') + "/api/connector/pair/check", content, cancellationToken).ConfigureAwait(false))
                {
                    var data = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject answer = null;
                    try { answer = BriradorAgentConfig.ParseJson(data) as JObject; } catch (JsonException) { }
                    return ReadCheck((int)response.StatusCode, answer);
                }
            }
            catch (HttpRequestException ex)
            {
                return new PairingCheck { ErrorCode = "network", ErrorMessage = NetworkErrorMessage(ex, IsWindows10OrLater()) };
            }
            catch (TaskCanceledException)
            {
                return new PairingCheck { ErrorCode = "network", ErrorMessage = "Brirador did not answer in time." };
            }
        }

        /// <summary>
        /// Reads a check answer. A 404 or 405 whose body names an error came from an Brirador
        /// that answers but does not know this code; a bare 404 or 405 came from a host with
        /// no such route at all.
        /// </summary>
        public static PairingCheck ReadCheck(int status, JObject answer)
        {
            var error = answer != null && answer["error"] != null && answer["error"].Type == JTokenType.String
                ? (string)answer["error"]
                : null;

            if (status >= 200 && status < 300 && answer != null)
            {
                return new PairingCheck
                {
                    Ok = true,
                    WorkspaceName = Text(answer["workspaceName"]),
                    Kind = Text(answer["kind"]),
                    Engine = Text(answer["engine"]),
                    Product = Text(answer["product"])
                };
            }

            if ((status == 404 || status == 405) && error == null)
            {
                return new PairingCheck { NotSupported = true, ErrorCode = "not_supported" };
            }

            return new PairingCheck
            {
                ErrorCode = error ?? "http_" + status.ToString(CultureInfo.InvariantCulture),
                ErrorMessage = Text(answer == null ? null : answer["message"]) ?? "Brirador answered HTTP " + status.ToString(CultureInfo.InvariantCulture) + "."
            };
        }

        private static string Text(JToken token)
        {
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>
        /// On older Windows an HTTPS request may fail during the TLS handshake - which the .NET
        /// stack names a secure channel failure. That is the machine's platform, not the PC's
        /// internet connection, so it gets a sentence of its own. Everything else keeps the
        /// proxy advice.
        /// </summary>
        public static string NetworkErrorMessage(Exception ex, bool windows10OrLater)
        {
            var leaf = ex != null && ex.InnerException != null ? ex.InnerException : ex;
            var web = leaf as WebException;
            if (!windows10OrLater && web != null && web.Status == WebExceptionStatus.SecureChannelFailure)
            {
                return UnsupportedWindowsMessage;
            }
            return "Brirador could not be reached (" + (leaf != null ? leaf.Message : "no reason given") + "). Check this PC's internet access, or set a proxy in setup.json.";
        }

        /// <summary>True on Windows 10 / Server 2016 and later. Windows publishes its version in the
        /// registry; the major version there is authoritative where Environment.OSVersion is not -
        /// it reports 6.2 on Windows 8.1 until 8.1 is declared in a manifest. If the question cannot
        /// be answered, this defaults to true, so an ordinary network error keeps its advice and
        /// only a positive identification of an old Windows earns the other sentence.</summary>
        public static bool IsWindows10OrLater()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key == null)
                    {
                        return true;
                    }
                    var major = key.GetValue("CurrentMajorVersionNumber");
                    return major != null ? Convert.ToInt32(major, CultureInfo.InvariantCulture) >= 10 : false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
