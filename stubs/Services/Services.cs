// Stand-in for the services on the Internet that the back end calls: Facebook Graph, ValueFirst
// WhatsApp, the Twitter API, tinyurl, the CRM's third-party Save_Url, attachment downloads, and an
// SMTP server. One HTTP and one SMTP listener on 127.0.0.1; each answer is made from what was sent,
// and every request and mail is appended to a JSON-lines log.
// Usage: Services --http 8090 --smtp 2525 --log file [--data graph.json] [--files dir]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    static string logFile = "services.log", filesDir;
    static JsonObject graphData = new JsonObject();
    static int counter;

    static void Main(string[] args)
    {
        int http = 8090, smtp = 2525;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--http") http = int.Parse(args[i + 1]);
            if (args[i] == "--smtp") smtp = int.Parse(args[i + 1]);
            if (args[i] == "--log") logFile = args[i + 1];
            if (args[i] == "--data") graphData = JsonNode.Parse(File.ReadAllText(args[i + 1])).AsObject();
            if (args[i] == "--files") filesDir = args[i + 1];
        }
        var smtpListener = new TcpListener(IPAddress.Loopback, smtp);
        smtpListener.Start();
        new Thread(() => { while (true) { var c = smtpListener.AcceptTcpClient(); new Thread(() => Smtp(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + http + "/");
        listener.Start();
        Console.WriteLine("Services stand-in listening on 127.0.0.1:" + http + " (HTTP) and :" + smtp + " (SMTP)");
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    static void Log(JsonObject entry)
    {
        entry["time"] = DateTime.Now.ToString("o");
        lock (logFile) File.AppendAllText(logFile, entry.ToJsonString() + "\n");
    }

    static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        var headers = new JsonObject();
        foreach (string key in request.Headers.AllKeys) headers[key] = request.Headers[key];
        string path = request.Url.AbsolutePath;
        Log(new JsonObject { ["method"] = request.HttpMethod, ["path"] = path, ["query"] = request.Url.Query, ["headers"] = headers, ["body"] = body });
        int status = 200;
        string contentType = "application/json";
        byte[] answer;
        try
        {
            answer = Encoding.UTF8.GetBytes(Answer(request, path, body, ref status, ref contentType));
        }
        catch (FileNotFoundException)
        {
            answer = File.ReadAllBytes(Path.Combine(filesDir, Path.GetFileName(path)));
            contentType = "application/octet-stream";
        }
        catch (Exception ex)
        {
            status = 400;
            // Every failure gets status 400 with error code 100, whatever went wrong; the real
            // Graph API uses different codes and statuses for different errors.
            answer = Encoding.UTF8.GetBytes(new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message, ["code"] = 100 } }.ToJsonString());
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(answer);
        context.Response.Close();
    }

    static string Answer(HttpListenerRequest request, string path, string body, ref int status, ref string contentType)
    {
        int n = Interlocked.Increment(ref counter);
        var parts = path.Trim('/').Split('/');
        if (parts[0] == "graph")
        {
            if (path.EndsWith("/me/messages"))
                return new JsonObject { ["recipient_id"] = JsonNode.Parse(body)["recipient"]["id"].GetValue<string>(), ["message_id"] = "m_" + n }.ToJsonString();
            if (path.EndsWith("/comments"))
                return new JsonObject { ["id"] = parts[^2] + "_" + n }.ToJsonString();
            if (request.QueryString["method"] == "delete")
                return new JsonObject { ["success"] = true }.ToJsonString();
            if (path.EndsWith("/accounts"))
                return new JsonObject { ["data"] = new JsonArray((graphData[parts[^2]]?["pages"]?.AsArray().Select(p => p.ToString()) ?? new[] { parts[^2] })
                    .Select(page => (JsonNode)new JsonObject { ["access_token"] = "page_token_" + n + "_" + page, ["id"] = page }).ToArray()) }.ToJsonString();
            string id = parts.Last(p => p != "" && p != "v4.0");
            if (graphData[id] == null)
                throw new Exception("Unsupported get request. Object with ID '" + id + "' does not exist");
            // A Graph object is served only from the --data file, keyed by id, and the stored JSON
            // is returned whole; the real Graph API returns only the fields named in the request.
            return graphData[id].ToJsonString();
        }
        if (parts[0] == "psms")
        {
            if (!path.EndsWith("psms.JsonEservice")) return "<MESSAGEACK><GUID GUID=\"" + n + "\"/></MESSAGEACK>";
            var sms = JsonNode.Parse(body)["SMS"][0];
            return new JsonObject { ["MESSAGEACK"] = new JsonObject { ["GUID"] = new JsonObject { ["GUID"] = "guid" + n, ["SUBMITDATE"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["ID"] = sms["@ID"].ToString(), ["SEQ"] = sms["ADDRESS"][0]["@SEQ"].ToString() } } }.ToJsonString();
        }
        if (parts[0] == "twitter")
        {
            if (path.EndsWith("indicate_typing.json")) { status = 204; return ""; }
            return new JsonObject { ["event"] = new JsonObject { ["type"] = "message_create", ["id"] = (1000000 + n).ToString() } }.ToJsonString();
        }
        contentType = "text/plain";
        // Returns a link on this listener built from the first 8 hex digits of the SHA-1 of url,
        // not a tinyurl.com link; requesting that link gets "ok" instead of a redirect.
        if (parts[0] == "tinyurl")
            return "http://127.0.0.1:" + request.Url.Port + "/tiny/" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(request.QueryString["url"] ?? ""))).Substring(0, 8).ToLowerInvariant();
        if (filesDir != null && File.Exists(Path.Combine(filesDir, Path.GetFileName(path))))
            throw new FileNotFoundException();
        return "ok";
    }

    static void Smtp(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
            string from = "";
            var to = new JsonArray();
            writer.WriteLine("220 localhost SMTP stand-in");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string command = line.Split(' ')[0].ToUpperInvariant();
                if (command == "EHLO") { writer.WriteLine("250-localhost"); writer.WriteLine("250 AUTH PLAIN LOGIN"); }
                else if (command == "MAIL") { from = line.Substring(10).Trim(); writer.WriteLine("250 OK"); }
                else if (command == "RCPT") { to.Add(line.Substring(8).Trim()); writer.WriteLine("250 OK"); }
                else if (command == "AUTH")
                {
                    // AUTH LOGIN asks for the user name and the password, each Base64 on its own line; AUTH PLAIN carries them
                    string[] parts = line.Split(' ');
                    if (parts.Length > 1 && parts[1].ToUpperInvariant() == "LOGIN")
                    {
                        if (parts.Length < 3) { writer.WriteLine("334 VXNlcm5hbWU6"); reader.ReadLine(); }
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        reader.ReadLine();
                    }
                    else if (parts.Length < 3) { writer.WriteLine("334 "); reader.ReadLine(); }
                    // Any user name and password is accepted without a check, whereas a real SMTP
                    // server answers 535 to bad credentials.
                    writer.WriteLine("235 Authentication successful");
                }
                else if (command == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".") data.Append(line).Append('\n');
                    Log(new JsonObject { ["smtp"] = true, ["from"] = from, ["to"] = to, ["data"] = data.ToString() });
                    to = new JsonArray();
                    writer.WriteLine("250 OK queued");
                }
                else if (command == "QUIT") { writer.WriteLine("221 Bye"); break; }
                else writer.WriteLine("250 OK");
            }
        }
    }
}
