/*
 * Drives the WhatsApp webhook page, the test page and the hub's OnetoOneClient method end to end.
 * Each test then checks the database rows, the uploaded files, the calls the hub makes on
 * connected clients and the requests the site sends to the stub service. Every action goes through
 * the shared Site fixture, and Requests reads the stub's request log to see what the site sent
 * out. Tests that need a known agent state first clear Chat_Mapping_Master, because a free agent
 * there decides whether a chat is handed over or auto-answered.
 */
using System.Text;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Being in the "site" collection makes xUnit share one Site with the other test classes and run
/// them one after another. The tests rely on this because they read and clear shared tables and one
/// shared request log.
/// </summary>
[Collection("site")]
public class ChannelTests
{
    readonly Site site;
    public ChannelTests(Site site) { this.site = site; }

    // The provider's text form: each UTF-8 byte as one char, as WhatsAppWebHook.DecodeUtf reads it.
    static string ByteChars(string text) => new string(Encoding.UTF8.GetBytes(text).Select(b => (char)b).ToArray());

    /// <summary>
    /// Blocks on .Result, so the webhook has answered before the next assertion runs; the returned
    /// body is not used by the tests below.
    /// </summary>
    string PostWhatsApp(Dictionary<string, string> form) =>
        site.Http.PostAsync(Site.Url + "whatsappwebhook.aspx", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Matches a substring of the path, and skips log entries without a path rather than throwing
    /// on ToString.
    /// </summary>
    List<JsonNode> Requests(string pathPart) => site.ServiceLog().Where(e => e["path"] != null && e["path"].ToString().Contains(pathPart)).ToList();

    /// <summary>
    /// The hub method takes one JSON string. AgentSessionid is fixed to agent-ch and
    /// AgentConnectionid is the caller's own connection id, whatever kind of client the caller
    /// connected as, which lets a test try the call from a visitor.
    /// </summary>
    void OnetoOneClient(HubClient agent, string chatType, string message, string sessionid, string connectionid) =>
        agent.Invoke("OnetoOneClient", Newtonsoft.Json.JsonConvert.SerializeObject(new { ChatType = chatType, Message = message, Connectionid = connectionid,
            sessionid, AgentSessionid = "agent-ch", AgentConnectionid = agent.Id, PID = "1", ip = "" }));

    [Fact]
    public void WhatsAppWebhook_HandsTextAndMediaToTheFreeAgent()
    {
        // With no mappings left, the agent connected next is the only free one, so the message has
        // to reach it.
        site.Exec("DELETE FROM Chat_Mapping_Master");
        // Connecting with AgentsessionId registers the agent as free in Chat_Mapping_Master, which
        // is where the webhook looks for an agent.
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-w1", ["Agent"] = "Anita" });
        // The rupee sign takes three bytes in UTF-8, so in ByteChars form it is three chars and
        // must come back as one sign.
        PostWhatsApp(new() { ["from"] = "919812345678", ["to"] = "919000000002", ["media_type"] = "text", ["text"] = ByteChars("Namaste ₹5") });
        var text = JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0]);
        Assert.Equal("Namaste ₹5", (string)text["Message"]);
        Assert.Equal("whatsapp", (string)text["from"]);
        // Phone is the sender without its leading 91, so 919812345678 is stored as 9812345678,
        // while Sessionid keeps the full number.
        Assert.Equal("9812345678", Assert.Single(site.Query("SELECT Phone FROM Client_chat_Login WHERE Sessionid = '919812345678'"))["Phone"]);

        var image = new byte[] { 137, 80, 78, 71, 1, 2, 3 };
        // Media comes as Base64 in media_data with its own content_type, and the decoded bytes
        // must land in a file.
        PostWhatsApp(new() { ["from"] = "919812345678", ["to"] = "919000000002", ["media_type"] = "image", ["content_type"] = "image/png", ["media_data"] = Convert.ToBase64String(image) });
        // A count of 2 waits for the second OmniMessage, the image URL, after the text message
        // received above.
        var url = (string)JObject.Parse((string)agent.WaitFor("OmniMessage", 2)[1][0])["Message"];
        Assert.StartsWith(Site.Url + "UploadFiles/919812345678/", url);
        // The URL path is mapped back onto the site folder under Site.Root, so the stored bytes
        // can be compared with the sent ones.
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(Site.Root, "site", new Uri(url).AbsolutePath.TrimStart('/'))));
    }

    [Fact]
    public void WhatsAppWebhook_WithNoFreeAgentKeepsTheChatAndAutoReplies()
    {
        // Removing every mapping and connecting no agent leaves no free agent, which is the case
        // under test.
        site.Exec("DELETE FROM Chat_Mapping_Master");
        PostWhatsApp(new() { ["from"] = "919811111111", ["to"] = "919000000002", ["media_type"] = "text", ["text"] = "Hello" });
        // The chat stays waiting, with its first text kept as Notes.
        Assert.Single(site.Query("SELECT 1 FROM Client_chat_Login WHERE Sessionid = '919811111111' AND Notes = 'Hello'"));
        // The predicate form of Assert.Single demands exactly one send to this number, so a
        // repeated auto-reply fails. The body is matched as text, spacing included.
        var reply = Assert.Single(Requests("psms.JsonEservice"), e => e["body"].ToString().Contains("\"@TO\": \"919811111111\""));
        Assert.Contains("\"@TEXT\": \"All agents are busy we contact you shortly Thanks\"", reply["body"].ToString());
    }

    [Fact]
    public void WhatsAppWebhook_RefusesASenderOrAPageTypeThatIsNotAPlainFile()
    {
        // From UploadFiles, ../evil would resolve to site/evil. The sender must be logged as
        // invalid, and that folder must not be created.
        PostWhatsApp(new() { ["from"] = "../evil", ["to"] = "919000000002", ["media_type"] = "image", ["content_type"] = "image/png", ["media_data"] = "AAAA" });
        Assert.NotEmpty(site.Query("SELECT 1 FROM FacebookWebHook_Log WHERE Headers = 'Invalid sender.'"));
        Assert.False(Directory.Exists(Path.Combine(Site.Root, "site", "evil")));
        // A content type outside the accepted ones is logged and no file is written.
        PostWhatsApp(new() { ["from"] = "919822222222", ["to"] = "919000000002", ["media_type"] = "document", ["content_type"] = "application/aspx", ["media_data"] = "AAAA" });
        Assert.NotEmpty(site.Query("SELECT 1 FROM FacebookWebHook_Log WHERE Headers = 'Invalid content type.'"));
        // Directory.GetFiles throws when the folder is missing, so this passes only if the
        // sender's folder exists and holds no file.
        Assert.Empty(Directory.GetFiles(Path.Combine(Site.Root, "site", "UploadFiles", "919822222222")));
    }

    [Fact]
    public void TestPage_SendsTheWhatsAppTemplate()
    {
        // Loading the page is enough to send the template. Last is used because earlier tests may
        // have sent other template requests.
        site.Get("test.aspx");
        var sent = Requests("psms.JsonEservice").Last(e => e["body"].ToString().Contains("@TEMPLATEINFO"));
        Assert.Contains("Name: Rahul Verma", sent["body"].ToString());
        // The body is compared as exact text, so the spacing and the order of FROM, TO and SEQ
        // matter.
        Assert.Contains("\"@FROM\": \"919000000002\",\"@TO\": \"919000000001\",\"@SEQ\": \"32546\"", sent["body"].ToString());
    }

    [Fact]
    public void OnetoOneClient_RepliesOnWhatsApp()
    {
        using var visitor = new HubClient(new() { ["SessionId"] = "web-ch", ["Emailid"] = "ch@example.com" });
        // Only a caller connected as an agent may reply, so the same call from a visitor
        // connection must store nothing.
        OnetoOneClient(visitor, "whatsapp", "Not an agent", "919833333333", "919000000002");
        Assert.Empty(site.Query("SELECT 1 FROM process_1_Omni WHERE msg = 'Not an agent'"));
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-ch", ["Agent"] = "Anita" });
        // The escaped quotes check that the text survives the hub's JSON and the outgoing request
        // body intact.
        OnetoOneClient(agent, "whatsapp", "Your order shipped \"today\"", "919833333333", "919000000002");
        // The stored row's Id is the message id that both the outgoing request and the log must
        // carry.
        var id = site.Query("SELECT Id FROM process_1_Omni WHERE session_id = '919833333333' AND msg LIKE 'Your order shipped%'")[0]["Id"].ToString();
        // The request can arrive after the hub call returns, so the test polls before it takes the
        // single matching request.
        Site.Eventually(() => Requests("psms.JsonEservice").Any(e => e["body"].ToString().Contains("Your order shipped")), "the reply");
        var reply = Requests("psms.JsonEservice").Single(e => e["body"].ToString().Contains("Your order shipped"))["body"].ToString();
        Assert.Contains("\"@ID\": \"" + id + "\"", reply);
        var log = site.Query("SELECT * FROM FacebookWebHook_Log WHERE Headers LIKE '%Your order shipped%'")[0];
        Assert.Contains("\"ID\":\"" + id + "\"", log["json_Data"].ToString());
        // The logged headers must not contain the text wapwd.
        Assert.DoesNotContain("wapwd", log["Headers"].ToString());

        Directory.CreateDirectory(Path.Combine(Site.Root, "site", "UploadFiles", "agent"));
        File.WriteAllBytes(Path.Combine(Site.Root, "site", "UploadFiles", "agent", "invoice.pdf"), new byte[] { 37, 80, 68, 70 });
        // An attachment is given as a site URL. The file is read from disk and sent inline, with
        // the file name minus its extension as the caption.
        OnetoOneClient(agent, "whatsapp attachment", Site.Url + "UploadFiles/agent/invoice.pdf", "919833333333", "919000000002");
        Site.Eventually(() => Requests("psms.JsonEservice").Any(e => e["body"].ToString().Contains("\"@CAPTION\":\"invoice\"")), "the attachment");
        var attachment = Requests("psms.JsonEservice").Single(e => e["body"].ToString().Contains("\"@CAPTION\":\"invoice\""))["body"].ToString();
        // The four bytes written above become JVBERg== in Base64, and the .pdf file is sent with
        // type document and content type application/pdf.
        Assert.Contains("\"@TEXT\": \"JVBERg==\",\"@TYPE\":\"document\"", attachment);
        Assert.Contains("\"@CONTENTTYPE\":\"application/pdf\"", attachment);
        // An upper-case .DOCX extension must still map to the Word content type, and this request
        // carries an empty caption.
        File.WriteAllBytes(Path.Combine(Site.Root, "site", "UploadFiles", "agent", "Notes.DOCX"), new byte[] { 80, 75 });
        OnetoOneClient(agent, "whatsapp attachment", Site.Url + "UploadFiles/agent/Notes.DOCX", "919833333333", "919000000002");
        Assert.Contains(Requests("psms.JsonEservice"), e => e["body"].ToString().Contains("\"@TYPE\":\"document\",\"@CAPTION\":\"\",\"@CONTENTTYPE\":\"application/vnd.openxmlformats-officedocument.wordprocessingml.document\""));
    }

    [Fact]
    public void OnetoOneClient_RepliesOnFacebookAfterRenewingAnOldToken()
    {
        // An old Last_Update marks the stored page token as stale, so the reply first has to renew
        // it.
        site.Exec("UPDATE OMNI_Setup SET Last_Update = '2020-01-01 00:00:00' WHERE CID = 56");
        using var agent = new HubClient(new() { ["AgentsessionId"] = "agent-ch", ["Agent"] = "Anita" });
        OnetoOneClient(agent, "facebook", "Hi from the page", "fbuser77", "page1");
        var token = site.Query("SELECT Fb_Page_Access_Token FROM OMNI_Setup WHERE CID = 56")[0]["Fb_Page_Access_Token"].ToString();
        // The renewed token is written back to OMNI_Setup, and the pattern ties it to page1, the
        // Connectionid that was passed.
        Assert.Matches("^page_token_[0-9]+_page1$", token);
        // By this point the accounts endpoint has been called exactly once.
        Assert.Single(Requests("/graph/v4.0/fbuser1/accounts"));
        var message = Requests("/graph/v4.0/me/messages").Single(e => e["body"].ToString().Contains("Hi from the page"));
        // The message goes out with the renewed token as its only query parameter.
        Assert.Equal("?access_token=" + token, message["query"].ToString());
        Assert.NotEmpty(site.Query("SELECT 1 FROM FacebookWebHook_Log WHERE json_Data LIKE '%\"recipient_id\":\"fbuser77\"%'"));

        File.WriteAllBytes(Path.Combine(Site.Root, "site", "UploadFiles", "photo.jpg"), new byte[] { 255, 216 });
        // Facebook attachments are sent by URL rather than as inline bytes, and a .jpg is typed
        // image.
        OnetoOneClient(agent, "facebook attachment", Site.Url + "UploadFiles/photo.jpg", "fbuser77", "page1");
        Assert.Contains(Requests("/graph/v4.0/me/messages"), e => e["body"].ToString().Contains("\"attachment\":{\"type\":\"image\",\"payload\":{\"url\":\"" + Site.Url + "UploadFiles/photo.jpg\"}}"));
        // An upper-case .PNG must also be typed image.
        File.WriteAllBytes(Path.Combine(Site.Root, "site", "UploadFiles", "Banner.PNG"), new byte[] { 137, 80 });
        OnetoOneClient(agent, "facebook attachment", Site.Url + "UploadFiles/Banner.PNG", "fbuser77", "page1");
        Assert.Contains(Requests("/graph/v4.0/me/messages"), e => e["body"].ToString().Contains("\"type\":\"image\",\"payload\":{\"url\":\"" + Site.Url + "UploadFiles/Banner.PNG\""));

        // With web chat this method takes connection ids (see HubTests). With facebook as the last
        // argument, the first two are the page and the user, and typing becomes a sender_action
        // request that carries no message.
        agent.Invoke("SendTypingNotiFicationToClient", "page1", "fbuser77", "Anita", "facebook");
        Assert.Contains(Requests("/graph/v4.0/me/messages"), e => e["body"].ToString() == "{\"recipient\":{\"id\":\"fbuser77\"},\"sender_action\":\"typing_on\"}");
    }
}
