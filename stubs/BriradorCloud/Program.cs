// Stand-in for Brirador's cloud connector endpoints (a server that commands the VelriRix agent and can't be had here),
// as MailboxClient.cs and PairingClient.cs call them, plus the sync hooks that jobs.json posts to.
// Usage: mono BriradorCloud.exe <port> <folder>      (listens on http://127.0.0.1:<port>/ and http://localhost:<port>/)
// A person drives it through <folder>; a file in <folder>/<wsId>/ wins over the same file in <folder> for that workspace:
//   pair-check.json   answer to POST /api/connector/pair/check, e.g. {"workspaceName":"ABC","kind":"database","product":"sqlaccount"};
//                     without it: 404 code_unknown.
//   pair.json         answer to POST /api/connector/pair, e.g. {"code":"4K7QM2XP9","workspaceId":"200","workspaceName":"ABC",
//                     "kind":"database","token":"ist_x","status":"pending"}; "code", when given, is the only code accepted.
//                     The signature is checked (403 agent_proof_invalid); agentId and fingerprint are filled in.
//   config.json       the config pushed on a poll whose configVersion differs from its "version". A value {"seal":"text"}
//                     is sealed to the polling agent's key for its place (workspace, connection name, field path such as sql.password).
//   answer.json       fields merged into every poll answer: {"approval":"pending"}, {"turnedOff":true,"reason":"..","retryAfterSeconds":60}.
//   commands/*.json   a command object (or an array of them) {requestId, connection, kind, timeoutSeconds, body}, handed out on the
//                     next poll (a missing requestId is the file's name), then moved to commands/sent/. Those in <folder>/commands go
//                     to the workspace whose config.json names their connection; those in <folder>/<wsId>/commands to that workspace.
//   replies/<name>.json  the answer to a POST on any other path; <name> is the path with / turned into _ (e.g. hooks_items.json).
//   files/<path>      the answer to a GET of /<path>: an attachment the sync downloads (put its ConnectorApiUrl on this stand-in).
// It writes every body it receives to <folder>/received/<n>-<what>.json, and each result to <folder>/results/<requestId>.json.
// Polls are signed: a poll without a token gets 401; one whose signature does not verify gets 403 agent_proof_invalid.
// Only a workspace's newest poll takes commands: an older one, whose agent has gone away, answers none.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BriradorCloud
{
    public static class Program
    {
        static string folder;
        static int received;
        static readonly object gate = new object();
        static readonly ConcurrentDictionary<string, bool> issued = new ConcurrentDictionary<string, bool>();
        static readonly ConcurrentDictionary<string, int> newest = new ConcurrentDictionary<string, int>();

        public static void Main(string[] args)
        {
            folder = Path.GetFullPath(args[1]);
            foreach (var sub in new[] { "received", "results", "replies", Path.Combine("commands", "sent") })
                Directory.CreateDirectory(Path.Combine(folder, sub));
            received = Directory.GetFiles(Path.Combine(folder, "received")).Length; // a restart goes on numbering
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Prefixes.Add("http://localhost:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Brirador stand-in on http://127.0.0.1:" + args[0] + "/, folder " + folder);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            int status = 200;
            string answer;
            byte[] file = null;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var wsId = context.Request.Headers["wsId"];
                var download = Path.Combine(folder, "files", Uri.UnescapeDataString(path).TrimStart('/'));
                if (context.Request.HttpMethod == "GET" && File.Exists(download)) { file = File.ReadAllBytes(download); answer = ""; }
                else if (context.Request.HttpMethod != "POST") { status = 405; answer = "{\"error\":\"method_not_allowed\"}"; }
                else
                {
                    var name = path.Trim('/').Replace('/', '_');
                    Write("received", Interlocked.Increment(ref received).ToString("D6") + "-" + name + (wsId == null ? "" : "-" + wsId), body);
                    var request = path.StartsWith("/api/connector/", StringComparison.Ordinal) ? JObject.Parse(body) : null;
                    switch (path)
                    {
                        case "/api/connector/pair/check": answer = Read(null, "pair-check.json"); if (answer == null) { status = 404; answer = "{\"error\":\"code_unknown\",\"message\":\"This code is not known.\"}"; } break;
                        case "/api/connector/pair": answer = Pair(request, ref status); break;
                        case "/api/connector/poll":
                            // A poll without a workspace's token is not signed in: 401, as Brirador answers.
                            if (context.Request.Headers["Authorization"] == null) { status = 401; answer = "{\"error\":\"unauthorized\"}"; }
                            else answer = Poll(request, wsId, ref status);
                            break;
                        case "/api/connector/results": answer = Results(request); break;
                        default: answer = Read(null, Path.Combine("replies", name + ".json")) ?? "{}"; break;
                    }
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = new JObject { ["error"] = "bad_request", ["message"] = ex.Message }.ToString(Formatting.None);
            }
            var bytes = file ?? new UTF8Encoding(false).GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Pair(JObject request, ref int status)
        {
            var text = Read(null, "pair.json");
            var jwk = request["agentKey"] as JObject;
            if (jwk == null || !Verify(jwk, (string)request["signature"], "brirador-pair\n" + (string)request["code"] + "\n" + (string)request["agentId"] + "\n" + (long)request["timestamp"]))
            {
                status = 403;
                return "{\"error\":\"agent_proof_invalid\",\"message\":\"The signature does not verify.\"}";
            }
            var answer = text == null ? null : JObject.Parse(text);
            if (answer == null || (answer["code"] != null && (string)answer["code"] != (string)request["code"]))
            {
                status = 404;
                return "{\"error\":\"code_unknown\",\"message\":\"This code is not known.\"}";
            }
            answer.Remove("code");
            answer["agentId"] = request["agentId"];
            answer["fingerprint"] = Fingerprint(Thumbprint((string)jwk["n"], (string)jwk["e"]));
            return answer.ToString(Formatting.None);
        }

        static string Poll(JObject poll, string wsId, ref int status)
        {
            var jwk = poll["agentKey"] as JObject;
            if (jwk == null || !Verify(jwk, (string)poll["signature"], "brirador-poll\n" + wsId + "\n" + (string)poll["agentId"] + "\n" + (long)poll["timestamp"]))
            {
                status = 403;
                return "{\"error\":\"agent_proof_invalid\"}";
            }
            var answer = new JObject { ["commands"] = new JArray() };
            var extra = Read(wsId, "answer.json");
            if (extra != null) foreach (var property in JObject.Parse(extra).Properties()) answer[property.Name] = property.Value;
            // A turned-off connector is told only that, and asks again later.
            if (answer["turnedOff"] != null && (bool)answer["turnedOff"]) return answer.ToString(Formatting.None);
            var configText = Read(wsId, "config.json");
            if (configText != null)
            {
                var config = JObject.Parse(configText);
                var version = (string)config["version"] ?? Thumbprint(configText, "");
                config["version"] = version;
                answer["configVersion"] = version;
                if ((string)poll["configVersion"] != version)
                {
                    foreach (var connection in (config["connections"] as JArray ?? new JArray()).OfType<JObject>())
                        SealAll(connection, wsId, (string)connection["name"], "", (string)jwk["n"], (string)jwk["e"]);
                    answer["config"] = config;
                }
            }
            // Long poll: the commands a person drops in the folder go out as soon as they appear.
            var wait = Math.Min(poll["waitSeconds"] == null ? 25 : (int)poll["waitSeconds"], 25);
            var max = poll["maxCommands"] == null ? 8 : (int)poll["maxCommands"];
            var generation = newest.AddOrUpdate(wsId ?? "-", 1, (key, n) => n + 1);
            for (var start = DateTime.UtcNow; ;)
            {
                var commands = newest[wsId ?? "-"] == generation ? TakeCommands(wsId, max) : new JArray();
                if (commands.Count > 0 || answer["config"] != null || DateTime.UtcNow - start > TimeSpan.FromSeconds(wait))
                {
                    answer["commands"] = commands;
                    return answer.ToString(Formatting.None);
                }
                Thread.Sleep(250);
            }
        }

        static JArray TakeCommands(string wsId, int max)
        {
            var taken = new JArray();
            var config = Read(wsId, "config.json");
            var names = config == null ? new string[0] : (JObject.Parse(config)["connections"] ?? new JArray()).Select(x => (string)x["name"]).ToArray();
            lock (gate)
            {
                foreach (var dir in new[] { Path.Combine(folder, wsId ?? "-", "commands"), Path.Combine(folder, "commands") }.Where(Directory.Exists))
                    foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                    {
                        if (taken.Count >= max) return taken;
                        var token = JToken.Parse(File.ReadAllText(file));
                        var commands = (token as JArray ?? new JArray(token)).OfType<JObject>().ToList();
                        // The folder's own commands go to the workspace whose config names their connection.
                        if (dir == Path.Combine(folder, "commands") && commands.Any(x => !names.Contains((string)x["connection"]))) continue;
                        foreach (var command in commands)
                        {
                            if (command["requestId"] == null) command["requestId"] = Path.GetFileNameWithoutExtension(file);
                            issued[(string)command["requestId"]] = true;
                            taken.Add(command);
                        }
                        Directory.CreateDirectory(Path.Combine(dir, "sent"));
                        File.Copy(file, Path.Combine(dir, "sent", Path.GetFileName(file)), true);
                        File.Delete(file);
                    }
            }
            return taken;
        }

        static string Results(JObject body)
        {
            var accepted = new JArray();
            var unknown = new JArray();
            foreach (var result in (body["results"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var id = (string)result["requestId"] ?? "";
                bool known;
                if (issued.TryRemove(id, out known)) { accepted.Add(id); Write("results", string.Concat(id.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')), result.ToString(Formatting.Indented)); }
                else unknown.Add(id);
            }
            return new JObject { ["accepted"] = accepted, ["unknown"] = unknown }.ToString(Formatting.None);
        }

        /// <summary>Replaces every {"seal": text} under a connection with the text sealed to the agent's key for its place.</summary>
        static void SealAll(JObject node, string wsId, string connection, string prefix, string n, string e)
        {
            foreach (var property in node.Properties().ToList())
            {
                var value = property.Value as JObject;
                if (value == null) continue;
                var field = prefix + property.Name;
                if (value.Count == 1 && value["seal"] != null && value["seal"].Type == JTokenType.String)
                    property.Value = Seal(n, e, (string)value["seal"], new JArray(wsId ?? "", connection ?? "", field).ToString(Formatting.None));
                else SealAll(value, wsId, connection, field + ".", n, e);
            }
        }

        // The cloud's side of the agent's seal: RSA-OAEP wraps a 64-byte key (AES-256-CBC, then HMAC-SHA256 over place, 0, IV and cipher).
        static string Seal(string n, string e, string text, string place)
        {
            var keys = new byte[64];
            var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(keys); random.GetBytes(iv); }
            byte[] wrapped, cipher, mac;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url(n), Exponent = FromBase64Url(e) });
                wrapped = rsa.Encrypt(keys, true);
            }
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
            {
                var data = Encoding.UTF8.GetBytes(text);
                cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
            }
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(place).Concat(new byte[] { 0 }).Concat(iv).Concat(cipher).ToArray());
            return "sealed:" + Base64Url(wrapped) + "." + Base64Url(iv) + "." + Base64Url(cipher) + "." + Base64Url(mac);
        }

        static bool Verify(JObject jwk, string signature, string message)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url((string)jwk["n"]), Exponent = FromBase64Url((string)jwk["e"]) });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(message), FromBase64Url(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }

        // RFC 7638 thumbprint, and Brirador's fingerprint: its first 8 bytes in four hex groups.
        static string Thumbprint(string n, string e)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes("{\"e\":" + JsonConvert.ToString(e) + ",\"kty\":\"RSA\",\"n\":" + JsonConvert.ToString(n) + "}")));
        }

        static string Fingerprint(string keyId)
        {
            var hex = BitConverter.ToString(FromBase64Url(keyId), 0, 8).Replace("-", "");
            return hex.Substring(0, 4) + " " + hex.Substring(4, 4) + " " + hex.Substring(8, 4) + " " + hex.Substring(12, 4);
        }

        static string Base64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static byte[] FromBase64Url(string text)
        {
            var padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        /// <summary>The file's text: the workspace's own copy first, then the folder's; null when neither is there.</summary>
        static string Read(string wsId, string name)
        {
            foreach (var path in new[] { wsId == null ? null : Path.Combine(folder, wsId, name), Path.Combine(folder, name) })
                if (path != null && File.Exists(path)) return File.ReadAllText(path);
            return null;
        }

        static void Write(string sub, string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, sub, name + ".json"), text, new UTF8Encoding(false));
        }
    }
}
