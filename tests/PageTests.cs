/*
 * Calls the agent chat page, its page methods and the auto-assign page over HTTP, and checks their
 * text or JSON answers against seeded rows. Values pulls one field from each row of a JSON array,
 * so lists can be compared in order.
 */
using System.Text.Json.Nodes;
using Xunit;

[Collection("site")]
public class PageTests
{
    readonly Site site;
    public PageTests(Site site) { this.site = site; }

    static string[] Values(string json, string field) => JsonNode.Parse(json).AsArray().Select(r => r[field].ToString()).ToArray();

    [Fact]
    public void AutoAssignChat_GivesTheWaitingChatToTheFreeAgent()
    {
        site.Exec("DELETE FROM Client_chat_Login; DELETE FROM Chat_Mapping_Master");
        // With no waiting chat, the page answers with a fixed text instead of success.
        Assert.Equal("No chat pending", site.Get("autoassignchat.aspx"));
        // Seeds one free agent, a waiting Facebook chat and a web chat whose connection id is no
        // open connection.
        site.Exec(@"INSERT INTO Chat_Mapping_Master (AgentSessionid, Agent_Connectionid, Agent_name, CreateDate) VALUES ('agentA', 'conn-agentA', 'Anita', datetime('now'));
            INSERT INTO Client_chat_Login (Emailid, Name, Connection_id, Sessionid, StartDate, Phone, URL, Notes, CID, ChatType)
            VALUES ('u@facebook.com', 'U', '', 'fb-user-1', datetime('now'), '', 'facebook.com', 'hello there', 56, 'facebook');
            INSERT INTO Client_chat_Login (Emailid, Name, Connection_id, Sessionid, StartDate, URL, Notes, CID, ChatType)
            VALUES ('gone@example.com', 'Gone', 'closed-connection', 'web-gone-1', datetime('now'), 'shop.example.com', 'left', 56, 'CHAT')");
        // Assigning stores the chat's Notes as the client's first message and starts a transcript
        // named session_agent.
        Assert.Equal("success", site.Get("autoassignchat.aspx"));
        Assert.Equal("agentA", Assert.Single(site.Query("SELECT AgentSessionid FROM Chat_Mapping_Master WHERE Sessionid = 'fb-user-1'"))["AgentSessionid"]);
        Assert.Single(site.Query("SELECT 1 FROM process_1_Omni WHERE session_id = 'fb-user-1' AND msg = 'hello there' AND SendBy = 'Client'"));
        Assert.True(File.Exists(Path.Combine(Site.Root, "site", "chat", "fb-user-1_agentA.xml")));
        // The web chat without a live connection is moved to the log rather than assigned.
        Assert.Single(site.Query("SELECT 1 FROM Client_chat_Login_log WHERE Sessionid = 'web-gone-1'"));
    }

    [Fact]
    public void AgentChatPage_LoadsTheRemarksFlagAndTheAgentsIp()
    {
        var html = site.Get("crmagentchat.aspx?PID=1");
        Assert.Matches("id=\"IsRemarks\" name=\"IsRemarks\" value=\"True\"", html);
        // The IP field carries the caller's address, which is loopback here.
        Assert.Matches("id=\"IP\" name=\"IP\" value=\"127.0.0.1\"", html);
        // Another process has no remarks flag set, so no field shows True.
        Assert.DoesNotContain("value=\"True\"", site.Get("crmagentchat.aspx?PID=2"));
    }

    [Fact]
    public void PageMethods_ReadTheProcessLists()
    {
        Assert.Equal(new[] { "Resolved" }, Values(site.Call("crmagentchat.aspx/GetDisposition", new { PID = "1" }), "Call_Status"));
        Assert.Equal(new[] { "Coffee", "Lunch" }, Values(site.Call("crmagentchat.aspx/GetBreaks", new { PID = "1" }), "Break_Name"));
        // CID may list several ids separated by commas, and the shortcuts of all of them are
        // returned.
        Assert.Equal(new[] { "/hi", "/bye" }, Values(site.Call("crmagentchat.aspx/GetChatShortCuts", new { PID = "1", CID = "56,57" }), "ShortCuts"));
        // A CID that is not a plain list of ids yields no rows rather than every row.
        Assert.Empty(Values(site.Call("crmagentchat.aspx/GetChatShortCuts", new { PID = "1", CID = "1 OR 1=1" }), "ShortCuts"));
    }
}
