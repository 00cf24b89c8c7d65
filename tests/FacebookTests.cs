/*
 * Posts webhook bodies shaped like Facebook page events and checks how each kind is handled.
 * Messages and attachments go to a free agent or get an auto-reply, and feed comments become chats
 * answered on the comment. Leads are stored as rows, and bodies that are not JSON are logged with
 * their error. Messaging and Change build the two entry shapes for page1, and Requests picks
 * stub-service calls by exact path.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("site")]
public class FacebookTests
{
    readonly Site site;
    public FacebookTests(Site site) { this.site = site; }

    /// <summary>
    /// EnsureSuccessStatusCode fails the test at once on an error status, even for the body that is
    /// not JSON.
    /// </summary>
    void Webhook(string body) =>
        site.Http.PostAsync(Site.Url + "facebookwebhook.aspx", new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    void Messaging(string sender, object message) => Webhook(JsonSerializer.Serialize(new { @object = "page", entry = new[] {
        new { id = "page1", messaging = new[] { new { sender = new { id = sender }, recipient = new { id = "page1" }, message } } } } }));

    void Change(string field, object value) => Webhook(JsonSerializer.Serialize(new { @object = "page", entry = new[] {
        new { id = "page1", changes = new[] { new { field, value } } } } }));

    /// <summary>
    /// The path must match exactly, unlike the substring match in ChannelTests.
    /// </summary>
    List<JsonNode> Requests(string path) => site.ServiceLog().Where(e => e["path"]?.ToString() == path).ToList();

    [Fact]
    public void Message_ReachesTheFreeAgentWithTheProfileName()
    {
        // Deleting the sender's row means the name asserted below must be written by this message.
        site.Exec("DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login WHERE Sessionid = 'fbuser77'");
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-fb1", ["Agent"] = "Anita" });
        Messaging("fbuser77", new { mid = "m1", text = "Hello page" });
        var message = JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0]);
        Assert.Equal("Hello page", (string)message["Message"]);
        // The body carries only ids, so the name comes from the profile the stub service returns
        // for the sender.
        Assert.Equal("Asha Rao", (string)message["ClientName"]);
        Assert.Equal("Asha Rao", Assert.Single(site.Query("SELECT Name FROM Client_chat_Login WHERE Sessionid = 'fbuser77'"))["Name"]);
    }

    [Fact]
    public void Message_WithNoFreeAgentWaitsAndIsAnsweredThroughGraph()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        Messaging("fbuser90", new { mid = "m2", text = "Is anyone there?" });
        // With no free agent, the stored name falls back to the fixed text facebook User.
        Assert.Equal("facebook User", Assert.Single(site.Query("SELECT Name FROM Client_chat_Login WHERE Sessionid = 'fbuser90'"))["Name"]);
        // The busy reply is compared as exact JSON text.
        Assert.Contains(Requests("/graph/v4.0/me/messages"), e => e["body"].ToString() ==
            "{\"recipient\":{\"id\":\"fbuser90\"},\"message\":{\"text\":\"All agents are busy we contact you shortly Thanks\"}}");
    }

    [Fact]
    public void Attachment_IsSavedUnderTheSenderAndItsUrlReachesTheAgent()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        // The attachment URL points at the stub's /cdn/ path, and this file is what it serves
        // there.
        File.WriteAllBytes(Path.Combine(site.Data, "files", "scan.jpg"), new byte[] { 255, 216, 255 });
        // A fresh sender on each run makes sure the upload folder holds no older file.
        var sender = "fbuser" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-fb2", ["Agent"] = "Anita" });
        Messaging(sender, new { mid = "m3", attachments = new[] { new { type = "image", payload = new { url = "http://127.0.0.1:8090/cdn/scan.jpg?oh=1" } } } });
        var message = JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0]);
        // The saved file name drops the URL's query string.
        Assert.Equal(Site.Url + "UploadFiles/" + sender + "/scan.jpg", (string)message["Message"]);
        Assert.Equal(new byte[] { 255, 216, 255 }, File.ReadAllBytes(Path.Combine(Site.Root, "site", "UploadFiles", sender, "scan.jpg")));
    }

    [Fact]
    public void Comment_ReachesTheAgentAndTheReplyIsPostedToIt()
    {
        site.Exec("DELETE FROM Chat_Mapping_Master");
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-fb3", ["Agent"] = "Anita" });
        Change("feed", new { item = "comment", verb = "add", comment_id = "post1_c9", message = "Nice product", from = new { id = "fbuser91", name = "Dev" } });
        // A comment from the page itself must be ignored, so only the first comment reaches the
        // agent and no login row is made for the second.
        Change("feed", new { item = "comment", verb = "add", comment_id = "post1_c10", message = "Our own comment", from = new { id = "page1", name = "Page" } });
        var message = JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0]);
        Assert.Equal("FB_Comment", (string)message["from"]);
        // For comments, the client id is the comment id rather than the user id, so replies go to
        // the comment.
        Assert.Equal("post1_c9", (string)message["ClientId"]);
        Assert.Empty(site.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = 'post1_c10'"));
        agent.Invoke("OnetoOneClient", Newtonsoft.Json.JsonConvert.SerializeObject(new { ChatType = "FB_Comment", Message = "Thank you!", Connectionid = "page1",
            sessionid = "post1_c9", AgentSessionid = "agent-fb3", AgentConnectionid = agent.Id, PID = "1", ip = "" }));
        // The reply is posted to the comment's comments edge with only the message field.
        Assert.Equal("{\"message\":\"Thank you!\"}", Assert.Single(Requests("/graph/post1_c9/comments"))["body"].ToString());
    }

    [Fact]
    public void Lead_IsSavedWithItsFieldsAsColumns()
    {
        Change("leadgen", new { leadgen_id = "lead1", page_id = "page1", form_id = "f1" });
        // The lead is fetched and saved after the webhook returns, hence the polling.
        Site.Eventually(() => site.Query("SELECT 1 FROM FaceBook_LEAD WHERE Id = 'lead1'").Count > 0, "the lead");
        var lead = site.Query("SELECT * FROM FaceBook_LEAD WHERE Id = 'lead1'")[0];
        Assert.Equal("Kiran Das", lead["full_name"]);
        // Answers with several values are joined with commas, and field names become column names
        // as they stand, spaces included.
        Assert.Equal("Pune,Mumbai", lead["city"]);
        Assert.Equal("9000000011", lead["work phone"]);
        // The lead carries the page's CID, which is read back as a long.
        Assert.Equal(56L, lead["CID"]);
    }

    [Fact]
    public void BodyThatIsNotJson_IsLoggedWithItsError()
    {
        Webhook("not json at all");
        var row = Assert.Single(site.Query("SELECT Headers FROM FacebookWebHook_Log WHERE json_Data = 'not json at all'"));
        // The logged error is the JSON reader's own message.
        Assert.StartsWith("Unexpected character", row["Headers"].ToString());
    }
}
