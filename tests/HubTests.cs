/*
 * Exercises the SignalR hub "Client" through real long-polling connections. It checks how agents,
 * visitors and admins register, how messages pass between them, what row is stored per message and
 * where transcripts are written. HubClient wraps one connection and records every call the hub
 * makes on it, so a test can wait for a method by name. Agent and Visitor connect with the query
 * fields the hub reads to tell the two apart, and Visitor first inserts the login row the hub
 * expects. Messages reads stored rows in insert order, and Transcript builds a session and agent's
 * XML file path.
 */
using System.Collections.Concurrent;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

// A SignalR .NET client of the hub "Client", recording every call the hub makes on it.
public class HubClient : IDisposable
{
    public readonly HubConnection Connection;
    public readonly IHubProxy Hub;
    /// <summary>
    /// The transport thread fills this queue while the test thread reads it, hence a concurrent
    /// queue. Calls stay in arrival order and are never removed.
    /// </summary>
    public readonly ConcurrentQueue<(string Method, JToken[] Args)> Received = new();

    public HubClient(Dictionary<string, string> query)
    {
        // The query fields go with the connection's requests, and the hub reads them to know who
        // connected.
        Connection = new HubConnection(Site.Url, query);
        Hub = Connection.CreateHubProxy("Client");
        // Only hub invocations carry M (method) and A (arguments), so frames without M are
        // skipped.
        Connection.Received += data =>
        {
            var message = JObject.Parse(data);
            if (message["M"] != null) Received.Enqueue(((string)message["M"], message["A"].ToArray()));
        };
        // Long polling is fixed, so the tests do not depend on which transports are offered.
        // Waiting on Start makes sure Id is set before the constructor returns.
        Connection.Start(new LongPollingTransport()).Wait();
    }

    public string Id => Connection.ConnectionId;

    /// <summary>
    /// Builds a fresh list on each call, so a list already returned does not grow afterwards.
    /// </summary>
    public List<JToken[]> Calls(string method) => Received.Where(m => m.Method == method).Select(m => m.Args).ToList();

    /// <summary>
    /// Returns every call of the method so far once there are at least count of them. With count 2,
    /// index [1] is the second call.
    /// </summary>
    public List<JToken[]> WaitFor(string method, int count = 1)
    {
        Site.Eventually(() => Calls(method).Count >= count, method);
        return Calls(method);
    }

    /// <summary>
    /// Blocks until the server has finished the invocation.
    /// </summary>
    public void Invoke(string method, params object[] args) => Hub.Invoke(method, args).Wait();

    public void Dispose() => Connection.Dispose();
}

[Collection("site")]
public class HubTests
{
    readonly Site site;
    public HubTests(Site site) { this.site = site; }

    // The chat widget's Request_from token, encrypted as Encryption.Decrypt reads it.
    public static string Encrypt(string text)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        // The SHA-256 hash of the passphrase gives the 32-byte key that AES-256 needs.
        aes.Key = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("YOUR_ENCRYPTION_KEY"));
        // EncryptCbc pads with PKCS7 by default. The output is the 16-byte IV followed by the
        // cipher text, in Base64, and a new random IV makes each call differ.
        var cipher = aes.EncryptCbc(System.Text.Encoding.UTF8.GetBytes(text), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    HubClient Agent(string session) => new HubClient(new() { ["AgentsessionId"] = session, ["Agent"] = "Anita" });

    /// <summary>
    /// The login row must exist before connecting, so the hub can record the new connection id
    /// against it, which the first test asserts.
    /// </summary>
    HubClient Visitor(string session, string chatType = "CHAT")
    {
        site.Exec($@"INSERT INTO Client_chat_Login (Emailid, Name, Sessionid, StartDate, Phone, URL, Notes, CID, ChatType)
            VALUES ('{session}@example.com', 'Meera', '{session}', datetime('now'), '9000000007', 'shop.example.com', 'I need help', 56, '{chatType}')");
        return new HubClient(new() { ["SessionId"] = session, ["Emailid"] = session + "@example.com" });
    }

    List<Dictionary<string, object>> Messages(string session) => site.Query($"SELECT * FROM process_1_Omni WHERE session_id = '{session}' ORDER BY Id");

    /// <summary>
    /// Transcripts are site/chat/session_agent.xml, the same file GetChatLog reads.
    /// </summary>
    static string Transcript(string session, string agent) => Path.Combine(Site.Root, "site", "chat", session + "_" + agent + ".xml");

    [Fact]
    public void Connections_RegisterAgentsAndVisitorsAndTellEachOther()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        using var agent = Agent("agent-c1");
        // A fresh agent gets a row with no session, which is what marks it free.
        Assert.Equal(agent.Id, Assert.Single(site.Query("SELECT * FROM Chat_Mapping_Master WHERE AgentSessionid = 'agent-c1' AND Sessionid IS NULL"))["Agent_Connectionid"]);
        // Mapping the agent to the session before the visitor connects lets the hub tell the agent
        // about the new connection, sent as argument 1 of ConnectionUpdate.
        site.Exec($"INSERT INTO Chat_Mapping_Master (AgentSessionid, Agent_Connectionid, Sessionid, CreateDate) VALUES ('agent-c1', '{agent.Id}', 'web-c1', datetime('now'))");
        using var visitor = Visitor("web-c1");
        Assert.Equal(visitor.Id, site.Query("SELECT Connection_id FROM Client_chat_Login WHERE Sessionid = 'web-c1'")[0]["Connection_id"]);
        Assert.Equal(visitor.Id, (string)agent.WaitFor("ConnectionUpdate")[0][1]);
        // Reconnecting under the same agent session moves every mapping row to the new connection
        // id, and the mapped visitor is told about it.
        using var again = Agent("agent-c1");
        Assert.All(site.Query("SELECT Agent_Connectionid FROM Chat_Mapping_Master WHERE AgentSessionid = 'agent-c1'"), r => Assert.Equal(again.Id, r["Agent_Connectionid"]));
        Assert.Equal(again.Id, (string)visitor.WaitFor("ConnectionUpdate")[0][1]);
    }

    [Fact]
    public void OnetoMany_ReachesEveryConnection()
    {
        using var a = Agent("agent-many");
        using var b = new HubClient(new() { ["SessionId"] = "visitor-many", ["Emailid"] = "many@example.com" });
        // The sender receives its own broadcast as well.
        a.Invoke("OnetoMany", "Anita", "hello all");
        Assert.Equal("hello all", (string)b.WaitFor("broadcastMessage")[0][1]);
        Assert.Equal("hello all", (string)a.WaitFor("broadcastMessage")[0][1]);
    }

    [Fact]
    public void OnetoOneAgent_AssignsTheFirstMessageToAFreeAgent()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        // The transcript is deleted first, so the two entries counted below come from this test
        // alone.
        File.Delete(Transcript("web-a1", "agent-a1"));
        using var agent = Agent("agent-a1");
        using var visitor = Visitor("web-a1");
        // In order, the arguments are: message, connection id, session, agent session (empty asks
        // for assignment), chat type, encrypted Request_from URL, agent connection, PID and IP.
        visitor.Invoke("OnetoOneAgent", "Hi there", visitor.Id, "web-a1", "", "CHAT", Encrypt("https://shop.example.com/"), "", "", "10.0.0.9");
        // The visitor learns its agent through a broadcastMessage whose argument 0 is agentid;
        // index 3 is the agent session and index 6 the agent's connection.
        var assigned = visitor.WaitFor("broadcastMessage")[0];
        Assert.Equal("agentid", (string)assigned[0]);
        Assert.Equal("agent-a1", (string)assigned[3]);
        Assert.Equal(agent.Id, (string)assigned[6]);
        // On assignment the agent first gets the stored Notes as the opening message, then the new
        // text.
        var messages = agent.WaitFor("OmniMessage", 2).Select(m => JObject.Parse((string)m[0])).ToList();
        Assert.Equal(new[] { "I need help", "Hi there" }, messages.Select(m => (string)m["Message"]));
        Assert.Equal("Meera", (string)messages[0]["ClientName"]);
        // CampaignName is not among the call's arguments, so it comes from stored setup for the
        // chat.
        Assert.Equal("Support", (string)messages[0]["CampaignName"]);
        Assert.Equal("Hi there", (string)agent.WaitFor("OmniBroadcast")[0][1]);
        // OmniBroadcast reaches the agent but not the visitor.
        Assert.Empty(visitor.Calls("OmniBroadcast"));
        // Only the new text becomes a stored row, while the transcript gets two entries.
        var row = Assert.Single(Messages("web-a1"));
        Assert.Equal("Client", row["SendBy"]);
        Assert.Equal("10.0.0.9", row["ip"]);
        Assert.Equal(2, System.Xml.Linq.XDocument.Load(Transcript("web-a1", "agent-a1")).Root.Elements("chat").Count());
    }

    [Fact]
    public void OnetoOneAgent_WithNoFreeAgentTellsTheVisitorAndMailsTheCampaign()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        using var visitor = Visitor("web-b1");
        visitor.Invoke("OnetoOneAgent", "Anyone?", visitor.Id, "web-b1", "", "CHAT", Encrypt("https://shop.example.com/"), "", "", "");
        // With no free agent, the visitor gets the busy text as argument 0.
        Assert.Equal("all agent busy or off line", (string)visitor.WaitFor("broadcastMessage")[0][0]);
        // The mail is sent after the call returns, so the test polls the stub's log for an SMTP
        // entry.
        Site.Eventually(() => site.ServiceLog().Any(e => e["smtp"] != null), "the mail");
        var mail = site.ServiceLog().Single(e => e["smtp"] != null);
        Assert.Equal("<supervisor@example.com>", mail["to"][0].ToString());
        Assert.Contains("Subject: Missed chat from Meera", mail["data"].ToString());
        // The missed-chat mail joins the stored Notes and the new text with a space.
        Assert.Contains("<b>I need help Anyone?</b> (web-b1@example.com)", mail["data"].ToString());
        // Single over the whole table holds only while no other test has logged a mail.
        var log = Assert.Single(site.Query("SELECT * FROM Email_Log"));
        Assert.Equal("desk@example.com", log["From_Email"]);
        Assert.Equal("Auto Reply Chat", log["Email_Type"]);
        Assert.Equal("Mail Sent", log["Result"]);
    }

    [Fact]
    public void OnetoOneAgent_ForwardsToTheGivenAgent()
    {
        using var agent = Agent("agent-f1");
        using var visitor = new HubClient(new() { ["SessionId"] = "web-f1", ["Emailid"] = "f1@example.com" });
        // Giving an agent session and connection skips assignment and sends straight to that
        // agent, even with no login row for the visitor.
        visitor.Invoke("OnetoOneAgent", "Still there?", visitor.Id, "web-f1", "agent-f1", "CHAT", "", agent.Id, "1", "10.0.0.9");
        Assert.Equal("Still there?", (string)JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0])["Message"]);
        Assert.Equal("Still there?", Assert.Single(Messages("web-f1"))["msg"]);
        Assert.True(File.Exists(Transcript("web-f1", "agent-f1")));
    }

    [Fact]
    public void OnetoOneAgent_ClosedByClientWithNoAgentEndsTheChat()
    {
        using var visitor = Visitor("web-x1");
        // This text from a visitor with no agent ends the chat, and its login row is moved to
        // Client_chat_Login_log.
        visitor.Invoke("OnetoOneAgent", "chat closed by client !", visitor.Id, "web-x1", "", "CHAT", "", "", "", "");
        Assert.Empty(site.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = 'web-x1'"));
        Assert.Single(site.Query("SELECT 1 FROM Client_chat_Login_log WHERE Sessionid = 'web-x1'"));
    }

    [Fact]
    public void OnetoOneAgentKeyPress_ReachesTheAgent()
    {
        using var agent = Agent("agent-k1");
        using var visitor = new HubClient(new() { ["SessionId"] = "web-k1", ["Emailid"] = "k1@example.com" });
        visitor.Invoke("OnetoOneAgentKeyPress", "typing…", visitor.Id, "web-k1", "agent-k1", "CHAT", "", agent.Id, "1");
        // Argument 2 of OmniMessageKeyPress is the visitor's session.
        Assert.Equal("web-k1", (string)agent.WaitFor("OmniMessageKeyPress")[0][2]);
    }

    [Fact]
    public void AgentToVisitor_DisposeReplyAndTypingReachTheVisitor()
    {
        using var agent = Agent("agent-r1");
        using var visitor = new HubClient(new() { ["SessionId"] = "web-r1", ["Emailid"] = "r1@example.com" });
        // Connectionid is the visitor's connection, which is where the reply goes.
        agent.Invoke("OnetoOneClient", Newtonsoft.Json.JsonConvert.SerializeObject(new { ChatType = "CHAT", Message = "How can I help?", Connectionid = visitor.Id,
            sessionid = "web-r1", AgentSessionid = "agent-r1", AgentConnectionid = agent.Id, PID = "1", ip = "10.0.0.1" }));
        Assert.Equal("How can I help?", (string)visitor.WaitFor("broadcastMessage")[0][0]);
        // Index 8 of OmniBroadcast tells who sent the message.
        Assert.Equal("Agent", (string)agent.WaitFor("OmniBroadcast")[0][8]);
        Assert.Equal("Agent", Assert.Single(Messages("web-r1"))["SendBy"]);
        Assert.True(File.Exists(Transcript("web-r1", "agent-r1")));
        // For web chat, the first two arguments are the visitor's and the agent's connection ids.
        agent.Invoke("SendTypingNotiFicationToClient", visitor.Id, agent.Id, "Anita", "chat");
        Assert.Equal("Anita", (string)visitor.WaitFor("GetKeyPressEventFromAgent")[0][1]);
        // Ending the chat tells the visitor, with its session as argument 1.
        agent.Invoke("ChatDisposeByAgent", visitor.Id, "web-r1", "agent-r1", agent.Id);
        Assert.Equal("web-r1", (string)visitor.WaitFor("DisposeByAgent")[0][1]);
    }

    [Fact]
    public void OnetoOneAdmin_ReachesTheAgentUnderTheAdminsName()
    {
        using var agent = Agent("agent-m1");
        // An admin connects with only Agent_Name, neither as an agent nor as a visitor.
        using var admin = new HubClient(new() { ["Agent_Name"] = "Supervisor" });
        // The message goes to the given agent connection, and the stored row names the admin from
        // its connection query.
        admin.Invoke("OnetoOneAdmin", "Please close this chat", "", "web-m1", "agent-m1", "CHAT", "", agent.Id, "1", "10.0.0.2");
        Assert.Equal("Please close this chat", (string)JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0])["Message"]);
        var row = Assert.Single(Messages("web-m1"));
        Assert.Equal("Admin", row["SendBy"]);
        Assert.Equal("Supervisor", row["Agent_Name"]);
    }

    [Fact]
    public void GetChatLog_ReturnsTheTranscriptAndStaysInTheChatFolder()
    {
        using var agent = Agent("agent-l1");
        using var visitor = new HubClient(new() { ["SessionId"] = "web-l1", ["Emailid"] = "l1@example.com" });
        visitor.Invoke("OnetoOneAgent", "Log me", visitor.Id, "web-l1", "agent-l1", "CHAT", "", agent.Id, "1", "");
        // The transcript XML comes back as JSON with a chat array.
        var log = JObject.Parse(site.Call("crmagentchat.aspx/GetChatLog", new { sessionid = "web-l1", agentsessionid = "agent-l1" }));
        Assert.Equal("Log me", (string)log["chat"][0]["message"]);
        // From the chat folder, session ../outside with agent x would resolve to
        // site/outside_x.xml, so this copy is what the request must not return.
        File.Copy(Transcript("web-l1", "agent-l1"), Path.Combine(Site.Root, "site", "outside_x.xml"), true);
        var climb = site.Http.PostAsync(Site.Url + "crmagentchat.aspx/GetChatLog", new StringContent("{\"sessionid\":\"../outside\",\"agentsessionid\":\"x\"}", System.Text.Encoding.UTF8, "application/json")).Result;
        // The copy is deleted before asserting, so a failed assertion leaves no stray file behind.
        File.Delete(Path.Combine(Site.Root, "site", "outside_x.xml"));
        Assert.Contains("Invalid chat session", climb.Content.ReadAsStringAsync().Result);
    }
}
