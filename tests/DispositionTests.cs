/*
 * Checks the page method that closes an agent's chat with a disposition: what it writes, which
 * waiting chat it hands to the agent next, and the save URL it calls. ChatInProgress builds the
 * scene directly in the database and connects the agent. Save calls the page method with fixed
 * values derived from the session. SaveUrlCalls picks the stub service's /crm/ requests whose
 * query mentions that session.
 */
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("site")]
public class DispositionTests
{
    readonly Site site;
    public DispositionTests(Site site) { this.site = site; }

    // An agent in a web chat (two messages so far) while a Facebook chat waits; returns the agent's client.
    HubClient ChatInProgress(string session, string saveUrl)
    {
        // Clearing both tables leaves the Facebook chat as the only waiting one, so the next
        // assignment can only pick it. Save_Url becomes NULL or the quoted URL. Phone is 900000
        // plus the session's last char, so web-d1 gives 9000001.
        site.Exec($@"DELETE FROM Chat_Mapping_Master; DELETE FROM Client_chat_Login;
            UPDATE Process SET Save_Url = {(saveUrl == null ? "NULL" : "'" + saveUrl + "'")} WHERE PID = 1;
            INSERT INTO Client_chat_Login (Emailid, Name, Sessionid, StartDate, Phone, URL, Notes, CID, ChatType)
            VALUES ('{session}@example.com', 'Meera', '{session}', '2026-12-01 09:00:00', '900000{session[^1]}', 'shop.example.com', 'help', 56, 'CHAT');
            INSERT INTO Client_chat_Login (Emailid, Name, Connection_id, Sessionid, StartDate, Phone, URL, Notes, CID, ChatType)
            VALUES ('w@facebook.com', 'Waiting User', '', 'fb-wait-{session}', '2026-12-01 09:30:00', '', 'facebook.com', 'waiting since morning', 56, 'facebook');
            INSERT INTO process_1_Omni (ChatType, msg, SendBy, session_id) VALUES ('CHAT', 'help', 'Client', '{session}');
            INSERT INTO process_1_Omni (ChatType, msg, SendBy, session_id) VALUES ('CHAT', 'sure', 'Agent', '{session}')");
        var agent = new HubClient(new() { ["AgentsessionId"] = "agent-" + session, ["Agent"] = "Anita" });
        // The busy mapping is inserted after connecting, because the connection id only exists
        // then; it points at the live connection.
        site.Exec($"INSERT INTO Chat_Mapping_Master (AgentSessionid, Agent_Connectionid, Sessionid, CreateDate) VALUES ('agent-{session}', '{agent.Id}', '{session}', datetime('now'))");
        return agent;
    }

    /// <summary>
    /// Remarks contains an &amp; so the test can see how it is encoded in the save URL. Phone and
    /// email follow the same rule as ChatInProgress.
    /// </summary>
    string Save(string session, string breakType) => site.Call("crmagentchat.aspx/SaveDataOnDB", new { PhoneNo = "900000" + session[^1], EmailID = session + "@example.com",
        AgentName = "Anita", Disposition = "Resolved", PID = "1", ClientId = session, StartTime = "2026-12-01 09:00:00", AgenteSessionID = "agent-" + session,
        BreakType = breakType, ClientName = "Meera", CID = "56", Remarks = "done & paid", IsRemarks = "True" });

    /// <summary>
    /// The three tests share one request log, so matching the session in the query tells their
    /// calls apart.
    /// </summary>
    List<JsonNode> SaveUrlCalls(string session) => site.ServiceLog().Where(e => e["path"]?.ToString().StartsWith("/crm/") == true && e["query"].ToString().Contains(session)).ToList();

    [Fact]
    public void SaveDataOnDB_SavesEndsTheChatAssignsTheNextAndCallsSaveUrl()
    {
        using var agent = ChatInProgress("web-d1", "http://127.0.0.1:8090/crm/save.aspx?key=7");
        // The page method answers with the literal text {success}.
        Assert.Equal("{success}", Save("web-d1", ""));
        var record = Assert.Single(site.Query("SELECT * FROM PROCESS_1_Log WHERE AgentSessionid = 'agent-web-d1'"));
        var logId = record["Log_Id"].ToString();
        Assert.Equal("CHAT", record["CallType"]);
        Assert.Equal("Resolved", record["CallStatus"]);
        // The client is saved once in the master table and linked to its channel id.
        Assert.Single(site.Query("SELECT 1 FROM Process_1_Master PM JOIN Process_1_OmniChannel PO ON PO.Master_Id = PM.Master_Id WHERE PO.Channel_Id = 'web-d1' AND PM.Phone_No = '9000001'"));
        // Every message of the ended chat is tagged with the new log's id, which is how
        // GetChatHistoryLog finds them below.
        Assert.All(site.Query("SELECT LogID FROM process_1_Omni WHERE session_id = 'web-d1'"), r => Assert.Equal(logId, r["LogID"].ToString()));
        Assert.Empty(site.Query("SELECT 1 FROM Chat_Mapping_Master WHERE Sessionid = 'web-d1'"));
        Assert.Single(site.Query("SELECT 1 FROM Client_chat_Login_log WHERE Sessionid = 'web-d1'"));

        // With no break set, the agent at once gets the waiting chat's Notes as its first message.
        Assert.Equal("waiting since morning", (string)JObject.Parse((string)agent.WaitFor("OmniMessage")[0][0])["Message"]);
        Assert.Equal("agent-web-d1", site.Query("SELECT AgentSessionid FROM Chat_Mapping_Master WHERE Sessionid = 'fb-wait-web-d1'")[0]["AgentSessionid"]);
        // The save URL keeps its own query first, then appends the fields URL-encoded: @ becomes
        // %40, the space becomes + and & becomes %26.
        Assert.Equal("?key=7&CallFrom=Omni&PhoneNo=9000001&EmailId=web-d1%40example.com&PID=1&LogId=" + logId + "&Disposition=Resolved&ClientName=Meera&CID=56&Remarks=done+%26+paid",
            Assert.Single(SaveUrlCalls("web-d1"))["query"].ToString());

        // History is looked up by phone and email. The upper-case email still finds the record,
        // while a different phone with the right email finds none.
        var history = JsonNode.Parse(site.Call("crmagentchat.aspx/GetChatHistory", new { phoneno = "9000001", email = "WEB-D1@example.com", PID = "1" })).AsArray();
        Assert.Equal(logId, Assert.Single(history)["Log_Id"].ToString());
        Assert.Empty(JsonNode.Parse(site.Call("crmagentchat.aspx/GetChatHistory", new { phoneno = "9999999", email = "web-d1@example.com", PID = "1" })).AsArray());
        var log = JsonNode.Parse(site.Call("crmagentchat.aspx/GetChatHistoryLog", new { PID = "1", LogId = logId })).AsArray();
        // The two seeded messages must come back in the order they were inserted.
        Assert.Equal(new[] { "help", "sure" }, log.Select(r => r["msg"].ToString()));
    }

    [Fact]
    public void SaveDataOnDB_OnABreakAssignsNoChat()
    {
        using var agent = ChatInProgress("web-d2", "http://127.0.0.1:8090/crm/save2");
        // A break type keeps the waiting chat unassigned, but the record is still written and the
        // save URL is still called.
        Assert.Equal("{success}", Save("web-d2", "Lunch"));
        Assert.Single(site.Query("SELECT 1 FROM PROCESS_1_Log WHERE AgentSessionid = 'agent-web-d2'"));
        Assert.Empty(site.Query("SELECT 1 FROM Chat_Mapping_Master WHERE Sessionid = 'fb-wait-web-d2'"));
        // A save URL with no query of its own gets the fields starting at ?CallFrom.
        Assert.StartsWith("?CallFrom=Omni&", Assert.Single(SaveUrlCalls("web-d2"))["query"].ToString());
    }

    [Fact]
    public void SaveDataOnDB_WithNoSaveUrlCallsNothing()
    {
        // With a NULL Save_Url the record is still written, but no outside request is made.
        using var agent = ChatInProgress("web-d3", null);
        Assert.Equal("{success}", Save("web-d3", "Lunch"));
        Assert.Single(site.Query("SELECT 1 FROM PROCESS_1_Log WHERE AgentSessionid = 'agent-web-d3'"));
        Assert.Empty(SaveUrlCalls("web-d3"));
    }
}
