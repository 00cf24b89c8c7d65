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
        Assert.Equal("No chat pending", site.Get("autoassignchat.aspx"));
        site.Exec(@"INSERT INTO Chat_Mapping_Master (AgentSessionid, Agent_Connectionid, Agent_name, CreateDate) VALUES ('agentA', 'conn-agentA', 'Anita', datetime('now'));
            INSERT INTO Client_chat_Login (Emailid, Name, Connection_id, Sessionid, StartDate, Phone, URL, Notes, CID, ChatType)
            VALUES ('u@facebook.com', 'U', '', 'fb-user-1', datetime('now'), '', 'facebook.com', 'hello there', 56, 'facebook')");
        Assert.Equal("success", site.Get("autoassignchat.aspx"));
        Assert.Equal("agentA", Assert.Single(site.Query("SELECT AgentSessionid FROM Chat_Mapping_Master WHERE Sessionid = 'fb-user-1'"))["AgentSessionid"]);
        Assert.Single(site.Query("SELECT 1 FROM process_1_Omni WHERE session_id = 'fb-user-1' AND msg = 'hello there' AND SendBy = 'Client'"));
        Assert.True(File.Exists(Path.Combine(Site.Root, "site", "chat", "fb-user-1_agentA.xml")));
    }

    [Fact]
    public void AgentChatPage_LoadsTheRemarksFlagAndTheAgentsIp()
    {
        var html = site.Get("crmagentchat.aspx?PID=1");
        Assert.Matches("id=\"IsRemarks\" name=\"IsRemarks\" value=\"True\"", html);
        Assert.Matches("id=\"IP\" name=\"IP\" value=\"127.0.0.1\"", html);
        Assert.DoesNotContain("value=\"True\"", site.Get("crmagentchat.aspx?PID=2"));
    }

    [Fact]
    public void PageMethods_ReadTheProcessLists()
    {
        Assert.Equal(new[] { "Resolved" }, Values(site.Call("crmagentchat.aspx/GetDisposition", new { PID = "1" }), "Call_Status"));
        Assert.Equal(new[] { "Coffee", "Lunch" }, Values(site.Call("crmagentchat.aspx/GetBreaks", new { PID = "1" }), "Break_Name"));
        Assert.Equal(new[] { "/hi", "/bye" }, Values(site.Call("crmagentchat.aspx/GetChatShortCuts", new { PID = "1", CID = "56,57" }), "ShortCuts"));
        Assert.Empty(Values(site.Call("crmagentchat.aspx/GetChatShortCuts", new { PID = "1", CID = "1 OR 1=1" }), "ShortCuts"));
    }

    [Fact]
    public void ChatHistory_FindsTheRecordAndItsMessages()
    {
        site.Exec(@"INSERT INTO Process_1_Master (Master_Id, SAN_Caller_Name, Phone_No, SAN_EMAIL_ID) VALUES (900, 'Ravi', '9000000005', 'ravi@example.com');
            INSERT INTO Process_1_OmniChannel (Master_Id, Channel_Id, UserName, Email_Id) VALUES (900, 'web-ravi', 'Ravi', 'ravi@example.com');
            INSERT INTO PROCESS_1_Log (Log_Id, Master_Id, CallType, CallStatus, Start_Time, Agent_Name, Remarks) VALUES (900, 900, 'CHAT', 'Resolved', '2026-12-01 10:00:00', 'Anita', 'ok');
            INSERT INTO process_1_Omni (ChatType, msg, SendBy, session_id, Log_Date, LogID) VALUES ('CHAT', 'first', 'Client', 'web-ravi', '2026-12-01 10:00:01', 900);
            INSERT INTO process_1_Omni (ChatType, msg, SendBy, session_id, Log_Date, LogID) VALUES ('CHAT', 'second', 'Agent', 'web-ravi', '2026-12-01 10:00:02', 900)");
        var history = JsonNode.Parse(site.Call("crmagentchat.aspx/GetChatHistory", new { phoneno = "9000000005", email = "RAVI@example.com", PID = "1" })).AsArray();
        var record = Assert.Single(history);
        Assert.Equal("comments", record["CallType"].ToString());
        Assert.Equal("900", record["Log_Id"].ToString());
        var log = JsonNode.Parse(site.Call("crmagentchat.aspx/GetChatHistoryLog", new { PID = "1", LogId = "900" })).AsArray();
        Assert.Equal(new[] { "first", "second" }, log.Select(r => r["msg"].ToString()));
        Assert.Equal("Agent", log[1]["SendBy"].ToString());
    }
}
