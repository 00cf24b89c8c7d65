/*
 * End-to-end tests of the Twitter direct message path on the shared running site: webhook POSTs
 * play incoming Twitter events, a HubClient connects as an agent, and outgoing Twitter API calls
 * are read back from the services log. Incoming messages must become Client_chat_Login rows and
 * hub events, or an auto-reply when no agent is free; agent replies and typing must leave as
 * requests with a valid OAuth 1.0a signature. Because the database and log persist across tests,
 * tests clear Chat_Mapping_Master or pick out log entries by user id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("site")]
public class TwitterTests
{
    readonly Site site;
    public TwitterTests(Site site) { this.site = site; }

    /// <summary>
    /// Throws on a non-success status so a rejected webhook fails the test at once.
    /// </summary>
    void Webhook(object body) =>
        site.Http.PostAsync(Site.Url + "twitterwebhook.aspx", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    /// <summary>
    /// Both for_user_id and recipient_id name the account "tw1"; the payload holds one
    /// message_create event from sender.
    /// </summary>
    static object DirectMessage(string sender, string text) => new { for_user_id = "tw1", direct_message_events = new[] {
        new { type = "message_create", id = "1", message_create = new { target = new { recipient_id = "tw1" }, sender_id = sender, message_data = new { text } } } } };

    /// <summary>
    /// For example "events/new.json" selects /twitter/1.1/direct_messages/events/new.json.
    /// </summary>
    List<JsonNode> Posted(string path) => site.ServiceLog().Where(e => e["path"]?.ToString() == "/twitter/1.1/direct_messages/" + path).ToList();

    // Checks the OAuth 1.0a HMAC-SHA1 header against the account's secrets in tests/seed.sql.
    static void AssertSigned(JsonNode request, string formBody)
    {
        var header = request["headers"]["Authorization"].ToString();
        // Splits the header on ", " into key=value pairs, strips quotes and unescapes both sides.
        var oauth = header.Substring("OAuth ".Length).Split(", ").Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Trim('"')));
        Assert.Equal("ckey", oauth["oauth_consumer_key"]);
        Assert.Equal("atoken", oauth["oauth_token"]);
        var all = oauth.Where(p => p.Key != "oauth_signature").Select(p => (p.Key, p.Value)).ToList();
        // Form-encoded body parameters join the signature base; a JSON body is passed as null and
        // contributes nothing.
        if (formBody != null) all.AddRange(formBody.Split('&').Select(p => p.Split('=')).Select(p => (Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1]))));
        // Pairs are percent-encoded, then sorted ordinally as whole "key=value" strings before
        // joining.
        var parameters = string.Join("&", all.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2)).OrderBy(p => p, StringComparer.Ordinal));
        var baseString = "POST&" + Uri.EscapeDataString("http://127.0.0.1:8090" + request["path"]) + "&" + Uri.EscapeDataString(parameters);
        // The HMAC key is the consumer secret and token secret joined by "&".
        using var hmac = new HMACSHA1(Encoding.ASCII.GetBytes("csecret&asecret"));
        Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))), oauth["oauth_signature"]);
    }

    [Fact]
    public void DirectMessageAndTyping_ReachTheFreeAgent()
    {
        // Clearing assignments leaves the connected agent free; the hub connection opens before
        // the webhook so the broadcast is received.
        site.Exec("DELETE FROM Chat_Mapping_Master");
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-t1", ["Agent"] = "Anita" });
        Webhook(DirectMessage("tu100", "Hi on twitter"));
        // The first argument of OmniMessage is itself a JSON string, parsed again.
        var message = JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0]);
        Assert.Equal("Hi on twitter", (string)message["Message"]);
        Assert.Equal("twitter", (string)message["from"]);
        Assert.Single(site.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = 'tu100' AND ChatType = 'twitter'"));
        Webhook(new { for_user_id = "tw1", direct_message_indicate_typing_events = new[] { new { sender_id = "tu100", target = new { recipient_id = "tw1" } } } });
        // The third argument of the typing event is the Twitter sender id.
        Assert.Equal("tu100", (string)agent.WaitFor("OmniMessageKeyPress")[0][2]);
    }

    [Fact]
    public void DirectMessage_WithNoFreeAgentGetsASignedAutoReply()
    {
        // No hub client is connected, so with mappings cleared no agent is free.
        site.Exec("DELETE FROM Chat_Mapping_Master");
        Webhook(DirectMessage("tu200", "Anyone?"));
        // Selected by recipient tu200 because other tests also post to this endpoint;
        // Assert.Single fails on zero or repeated replies.
        var reply = Assert.Single(Posted("events/new.json"), e => e["body"].ToString().Contains("\"recipient_id\":\"tu200\""));
        Assert.Contains("All agents are busy we contact you shortly Thanks", reply["body"].ToString());
        AssertSigned(reply, null);
    }

    [Fact]
    public void AccountsOwnMessages_AreNotHandedOn()
    {
        // A sender equal to the account id is only logged and must not open a client session.
        Webhook(DirectMessage("tw1", "echo of our reply"));
        Assert.Single(site.Query("SELECT 1 FROM FacebookWebHook_Log WHERE json_Data LIKE '%echo of our reply%'"));
        Assert.Empty(site.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = 'tw1'"));
    }

    [Fact]
    public void AgentsReplyAndTyping_ArePostedToTheUser()
    {
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-t3", ["Agent"] = "Anita" });
        // Connectionid carries the account id and sessionid the Twitter user the reply goes to.
        agent.Invoke("OnetoOneClient", Newtonsoft.Json.JsonConvert.SerializeObject(new { ChatType = "twitter", Message = "Reply on twitter", Connectionid = "tw1",
            sessionid = "tu300", AgentSessionid = "agent-t3", AgentConnectionid = agent.Id, PID = "1", ip = "" }));
        Assert.Contains("\"message_create\":{\"target\":{\"recipient_id\":\"tu300\"},\"message_data\":{\"text\":\"Reply on twitter\"}}",
            Assert.Single(Posted("events/new.json"), e => e["body"].ToString().Contains("tu300"))["body"].ToString());
        agent.Invoke("SendTypingNotiFicationToClient", "tw1", "tu300", "Anita", "twitter");
        // The typing indicator is posted form-encoded, so its body takes part in the signature
        // check, unlike the JSON message.
        var typing = Assert.Single(Posted("indicate_typing.json"));
        Assert.Equal("recipient_id=tu300", typing["body"].ToString());
        AssertSigned(typing, typing["body"].ToString());
    }
}
