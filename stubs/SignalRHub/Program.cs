// Stand-in for Brirador's SignalR hub "solriLorHub" (a cloud server; ASP.NET SignalR's server packages are not served).
// Speaks the SignalR 2 long-polling transport to Microsoft.AspNet.SignalR.Client, as SignalRClientService uses it:
// each file put in <folder>/push is sent to the connected connector as a connectorPush (the file's text is the message),
// then moved to <folder>/push/sent; each PushResponse the connector invokes is written to <folder>/responses/<n>.json.
// Usage: mono SignalRHub.exe <port> <folder>      (listens on http://127.0.0.1:<port>/; HubUrl http://127.0.0.1:<port>/signalr)
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SignalRHub
{
    public static class Program
    {
        static string folder;
        static int cursor, responses;

        public static void Main(string[] args)
        {
            folder = args[1];
            Directory.CreateDirectory(Path.Combine(folder, "push", "sent"));
            Directory.CreateDirectory(Path.Combine(folder, "responses"));
            responses = Directory.GetFiles(Path.Combine(folder, "responses")).Length;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("SignalR hub stand-in on http://127.0.0.1:" + args[0] + "/, folder " + folder);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string verb = path.Substring(path.LastIndexOf('/') + 1);
            var query = context.Request.QueryString;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Console.WriteLine(context.Request.HttpMethod + " " + verb + " " + query["transport"]);
            JToken reply;
            switch (verb)
            {
                case "negotiate":
                    reply = new JObject
                    {
                        ["Url"] = path.Substring(0, path.Length - verb.Length - 1), ["ConnectionToken"] = Guid.NewGuid().ToString("N"),
                        ["ConnectionId"] = Guid.NewGuid().ToString(), ["KeepAliveTimeout"] = null, ["DisconnectTimeout"] = 30.0,
                        ["ConnectionTimeout"] = 110.0, ["TryWebSockets"] = false, ["ProtocolVersion"] = query["clientProtocol"],
                        ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
                    };
                    break;
                case "connect":
                    if (query["transport"] != "longPolling")
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        return;
                    }
                    reply = new JObject { ["C"] = "c-" + Interlocked.Increment(ref cursor), ["S"] = 1, ["M"] = new JArray() };
                    break;
                case "start":
                    reply = new JObject { ["Response"] = "started" };
                    break;
                case "ping":
                    reply = new JObject { ["Response"] = "pong" };
                    break;
                case "poll":
                case "reconnect":
                    reply = new JObject { ["C"] = "c-" + Interlocked.Increment(ref cursor), ["M"] = WaitForPushes(TimeSpan.FromSeconds(20)) };
                    break;
                case "send":
                    var invocation = JObject.Parse(HttpUtility.ParseQueryString(body)["data"]);
                    if (string.Equals(invocation["M"]?.ToString(), "PushResponse", StringComparison.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(folder, "responses", Interlocked.Increment(ref responses) + ".json");
                        File.WriteAllText(file, invocation["A"][0].ToString());
                        Console.WriteLine("PushResponse written to " + file);
                    }
                    reply = new JObject { ["I"] = invocation["I"] };
                    break;
                default:
                    reply = new JObject();
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // Hands the waiting poll every push file found, or an empty list when none came within the wait.
        static JArray WaitForPushes(TimeSpan wait)
        {
            var until = DateTime.UtcNow + wait;
            var messages = new JArray();
            while (messages.Count == 0 && DateTime.UtcNow < until)
            {
                lock (folder)
                {
                    foreach (string file in Directory.GetFiles(Path.Combine(folder, "push")).OrderBy(x => x))
                    {
                        messages.Add(new JObject { ["H"] = "solriLorHub", ["M"] = "connectorPush", ["A"] = new JArray(File.ReadAllText(file)) });
                        File.Move(file, Path.Combine(folder, "push", "sent", Path.GetFileName(file)));
                        Console.WriteLine("connectorPush sent from " + file);
                    }
                }
                if (messages.Count == 0) Thread.Sleep(200);
            }
            return messages;
        }
    }
}
