/*
 * Relays omnichannel chat between web-chat visitors, agents and admins over a SignalR hub named
 * Client, and takes inbound Facebook, Twitter and WhatsApp messages through static methods that
 * reach agents via the global hub context. Most messages go three ways: they are pushed to the
 * other party's connection, appended to a per-conversation XML transcript under ~/chat/ by
 * GetXmlFile, and inserted into a per-process table named process_<PID>_Omni. Agent assignment
 * comes from the dbo.OMNI_ASSIGN_CHAT stored procedure, whose first row supplies the agent's
 * connection id, session id, PID and campaign. When it returns no row, the visitor is told agents
 * are busy and may get an auto-reply email or channel message. OnConnected and OnReconnected call
 * EnsureGroups, which writes the new connection id into Client_chat_Login or Chat_Mapping_Master,
 * tells the other side through ConnectionUpdate, and records the connection in the shared static
 * sessions dictionary.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using System.Data;
using Newtonsoft.Json;

[HubName("Client")]
public class ChatHub : Hub
{
    /// <summary>
    /// SignalR creates a new hub instance for each call, so these helpers are recreated per
    /// invocation; the static methods below build their own instances instead of using these
    /// fields.
    /// </summary>
    FunctionClass fnobj = new FunctionClass();
    fbClass FBOBJ = new fbClass();
    /// <summary>
    /// Shape of the JSON payload an agent sends to OnetoOneClient. Json.NET fills the properties by
    /// matching JSON keys to the property names.
    /// </summary>
    public class OneToOneClientClass
    {
        public string ChatType { get; set; }
        public string Message { get; set; }
        public string Connectionid { get; set; }
        public string sessionid { get; set; }
        public string AgentSessionid { get; set; }
        public string AgentConnectionid { get; set; }
        public string PID { get; set; }
        public string ip { get; set; }
    }
    private static string TextFileSeparator = "##SEP##";
    /// <summary>
    /// Payload serialized with Json.NET and pushed to an agent's OmniMessage callback. Every field
    /// is a string, and fields with no known value are sent as empty strings rather than left null.
    /// </summary>
    public class OmniMessageClass
    {
        public string Message { get; set; }
        public string from { get; set; }
        public string ClientId { get; set; }
        public string OMNI_ID { get; set; }
        public string ClientName { get; set; }
        public string ClientMailId { get; set; }
        public string ClientPhoneNo { get; set; }
        public string ChatTime { get; set; }
        public string AgentSessionid { get; set; }
        public string PID { get; set; }
        public string CID { get; set; }
        public string CampaignName { get; set; }
        public string ProfileImage { get; set; }
    }
    /// <summary>
    /// Query-string key carried by a web-chat visitor's connection; when it is present,
    /// EnsureGroups treats the connection as a visitor rather than an agent.
    /// </summary>
    internal const string SessionId = "SessionId";
    /// <summary>
    /// Maps a visitor SessionId or an agent AgentsessionId to the set of connection ids opened
    /// under it, for example two browser tabs under one session. It is static, so all hub instances
    /// share it. EnsureGroups adds entries and GetAllConnectionIds reads them.
    /// </summary>
    public static readonly ConcurrentDictionary<string, HashSet<string>> sessions = new ConcurrentDictionary<string, HashSet<string>>();

    /// <summary>
    /// Doubles every single quote so the value can sit inside a single-quoted T-SQL literal, for
    /// example O'Neil becomes O''Neil. Null becomes an empty string.
    /// </summary>
    private static string SqlSafe(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }

    /// <summary>
    /// Sends the name and message to the broadcastMessage callback of every connected client.
    /// Nothing is stored or written to a transcript.
    /// </summary>
    [HubMethodName("OnetoMany")]
    public void OnetoMany(string name, string message)
    {
        Clients.All.broadcastMessage(name, message);
    }

    /// <summary>
    /// Called by a visitor's web chat. The first branch assigns an agent when no AgentSessionid is
    /// supplied, the second forwards the message to an agent who is already known, and a final
    /// independent check archives the visitor row when the chat is closed before any agent was
    /// assigned.
    /// </summary>
    [HubMethodName("OnetoOneAgent")]
    public void OnetoOneAgent(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID, string ip)
    {
        DataTable dt = new DataTable();
        OmniMessageClass OCLASS = new OmniMessageClass();
        // The close text is compared after ToLower but without Trim, so "Chat Closed By Client !"
        // skips assignment. With no agent and an empty AgentSessionid, it also skips forwarding
        // and only reaches the archive step at the end.
        if (string.IsNullOrEmpty(AgentSessionid) && Message.ToLower() != "chat closed by client !")
        {
            // Request_from is decrypted before it goes to the procedure as the requesting source.
            // The returned row supplies AgentSessionid, Agent_Connectionid, PID, CID and
            // Campaign_Name.
            dt = fnobj.GetData("exec dbo.OMNI_ASSIGN_CHAT 'chat','" + SqlSafe(Encryption.Decrypt(Request_from, "YOUR_ENCRYPTION_KEY")) + "','" + SqlSafe(sessionid) + "'");
            // The visitor's login row is read from dtchat without a count check when an agent is
            // found. A Client_chat_Login row for sessionid must therefore exist by the time this
            // method runs.
            DataTable dtchat = fnobj.GetData(" select top 1 * from Client_chat_Login where sessionid='" + SqlSafe(sessionid) + "'");
            if (dt.Rows.Count > 0)
            {
                // The agent's first message carries the visitor's stored notes, which hold the
                // opening text and any messages appended while the visitor waited, together with
                // the name, email and phone from the login row.
                OCLASS.Message = dtchat.Rows[0]["notes"].ToString();
                OCLASS.from = Chat_Type;
                OCLASS.ClientId = sessionid;
                OCLASS.OMNI_ID = Connectionid;
                OCLASS.ClientName = dtchat.Rows[0]["name"].ToString();
                OCLASS.ClientMailId = dtchat.Rows[0]["emailid"].ToString();
                OCLASS.ClientPhoneNo = dtchat.Rows[0]["phone"].ToString();
                OCLASS.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                OCLASS.AgentSessionid = dt.Rows[0]["AgentSessionid"].ToString();
                OCLASS.PID = dt.Rows[0]["PID"].ToString();
                OCLASS.CID = dt.Rows[0]["CID"].ToString();
                OCLASS.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
                OCLASS.ProfileImage = "";
                // Gives the visitor connection the assigned agent's session id, connection id and
                // PID, marked with "agentid" in the message slot. Any later call that supplies
                // AgentSessionid takes the forwarding branch instead of reassigning.
                Clients.Client(Connectionid).broadcastMessage("agentid", Connectionid, sessionid, dt.Rows[0]["AgentSessionid"].ToString(), "", "", dt.Rows[0]["Agent_Connectionid"].ToString(), dt.Rows[0]["PID"].ToString(), "");
                // The object is serialized at this call, so the notes version is sent first.
                // Overwriting Message just below then yields a second payload that carries the
                // current message.
                Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(OCLASS));
                OCLASS.Message = Message;
                // "ClientRequest" is a placeholder that only opens the chat. For it the agent gets
                // the notes alone, and no second message, transcript line or table row is written
                // for the placeholder.
                if (Message.Trim() != "ClientRequest")
                {
                    Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(OCLASS));

                }
                // The Agents group gets every message for monitoring, with "Client" as the sender
                // label and the assigned agent's connection id as the first argument.
                Clients.Group("Agents").OmniBroadcast(dt.Rows[0]["Agent_Connectionid"].ToString(), Message, Chat_Type, sessionid, Connectionid, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dt.Rows[0]["AgentSessionid"].ToString(), dt.Rows[0]["PID"].ToString(), "Client");
                // The transcript records the notes first and then the message, in the same order
                // the agent received them. Transcript times use a 12-hour clock with AM/PM, while
                // pushed messages use a 24-hour MM/dd/yyyy format.
                GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), dtchat.Rows[0]["notes"].ToString(), "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), Chat_Type);
                if (Message.Trim() != "ClientRequest")
                {
                    GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), Chat_Type);
                }
                if (Message.Trim() != "ClientRequest")
                {
                    // The table suffix comes from the PID returned by the procedure, not from the
                    // caller. Quotes are removed from the message rather than doubled, so "don't"
                    // is stored as "dont", and the N prefix keeps Unicode text.
                    fnobj.ExecuteCommand(" insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlSafe(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Client','" + SqlSafe(sessionid) + "','" + SqlSafe(ip) + "')");
                }
            }
            else
            {
                // When no agent is available, the busy text travels in the message slot and every
                // agent field is left empty.
                Clients.Client(Connectionid).broadcastMessage("all agent busy or off line", Connectionid, sessionid, "", "", "", "", "", "");
                if (dtchat.Rows.Count > 0)
                {
                    // The new message is appended only to the in-memory row, and AcceptChanges
                    // commits it locally, not to the database. Its purpose is to let a ##Notes##
                    // placeholder include it: with notes "Hi" and message "Help", ##Notes##
                    // becomes "Hi Help".
                    dtchat.Rows[0]["Notes"] = dtchat.Rows[0]["Notes"].ToString() + " " + Message + "";

                    dtchat.AcceptChanges();
                    // Fetches the campaign's active default email account and the template
                    // configured as Agent_Not_Available in OMNI_Setup, using the CID from the
                    // visitor's login row.
                    DataTable dtEmail = fnobj.GetData("SELECT Email_Accounts.*,OMNI_Setup.Email_Id [To_Email],Email_Subject,Email_Content FROM Email_Accounts JOIN Campaign_Master ON Email_Accounts.Process_Id = Campaign_Master.Process_Id JOIN OMNI_Setup ON OMNI_Setup.CID = Campaign_Master.Campaign_Id JOIN Email_Template ON Email_Template.Email_Template_Id = OMNI_Setup.Agent_Not_Available WHERE CAMPAIGN_Id = " + dtchat.Rows[0]["CID"].ToString() + " AND Status = 1 AND isDefault = 1");
                    if (dtEmail.Rows.Count > 0)
                    {
                        string subjectSend = dtEmail.Rows[0]["Email_Subject"].ToString();
                        string contentSend = dtEmail.Rows[0]["Email_Content"].ToString();
                        // Each column of the visitor row replaces a matching ##ColumnName## token,
                        // case-sensitively, using the column name as the database returns it. For
                        // example, the template "Chat from ##name##" with name "Ann" becomes "Chat
                        // from Ann".
                        for (int i = 0; i < dtchat.Columns.Count; i++)
                        {
                            subjectSend = subjectSend.Replace("##" + dtchat.Columns[i].ColumnName + "##", dtchat.Rows[0][dtchat.Columns[i].ColumnName].ToString());
                            contentSend = contentSend.Replace("##" + dtchat.Columns[i].ColumnName + "##", dtchat.Rows[0][dtchat.Columns[i].ColumnName].ToString());
                        }
                        // The page object is used only for Server.HtmlDecode on the template body.
                        // The log call below receives the body before decoding.
                        MyDataPage pg = new MyDataPage();
                        // SMTP settings come from the account row. SMTP_isSSL must parse as a
                        // boolean such as "True" or "False", otherwise Convert.ToBoolean throws
                        // before any mail is sent.
                        string Result = fnobj.SendMail(dtEmail.Rows[0]["To_Email"].ToString(), "", "", dtEmail.Rows[0]["Email_Id"].ToString(), subjectSend, pg.Server.HtmlDecode(contentSend), dtEmail.Rows[0]["SMTP_Server"].ToString(), dtEmail.Rows[0]["User_Name"].ToString(), dtEmail.Rows[0]["Password"].ToString(), dtEmail.Rows[0]["SMTP_Port"].ToString(), Convert.ToBoolean(dtEmail.Rows[0]["SMTP_isSSL"].ToString()));
                        fnobj.generateEMailLog(dtEmail.Rows[0]["EMail_Id"].ToString(), dtEmail.Rows[0]["To_Email"].ToString(), subjectSend, contentSend, Result, "Auto Reply Chat", dtEmail.Rows[0]["Account_Id"].ToString());
                    }
                }
            }
        }
        else
        {
            // Forwarding branch for a visitor who already has an agent. It also runs for the close
            // text when an agent is set, so the agent sees the close message.
            if (!string.IsNullOrEmpty(AgentSessionid))
            {
                OCLASS.Message = Message;
                OCLASS.from = Chat_Type;
                OCLASS.ClientId = sessionid;
                OCLASS.OMNI_ID = Connectionid;
                // No database lookup is made here, so the agent sees the fixed name "Chat User"
                // and empty contact fields.
                OCLASS.ClientName = "Chat User";
                OCLASS.ClientMailId = "";
                OCLASS.ClientPhoneNo = "";
                OCLASS.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                OCLASS.AgentSessionid = AgentSessionid;
                OCLASS.PID = PID;
                OCLASS.CID = "";
                OCLASS.CampaignName = "";
                OCLASS.ProfileImage = "";
                Clients.Client(AgentConnectionid).OmniMessage(JsonConvert.SerializeObject(OCLASS));
                Clients.Group("Agents").OmniBroadcast(AgentConnectionid, Message, Chat_Type, sessionid, Connectionid, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), AgentSessionid, PID, "Client");
                GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Client", sessionid, AgentSessionid, Chat_Type);
                // Here PID comes from the caller and passes through StringToInt before it becomes
                // part of the table name, whereas the assignment branch uses the PID from the
                // procedure.
                fnobj.ExecuteCommand(" insert into process_" + fnobj.StringToInt(PID) + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlSafe(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Client','" + SqlSafe(sessionid) + "','" + SqlSafe(ip) + "')");
            }
        }
        // This check runs after either branch. With no agent session, one batch copies the
        // visitor's Client_chat_Login row into Client_chat_Login_log and then deletes the
        // original.
        if (Message.ToLower().Trim() == "chat closed by client !")
        {
            if (string.IsNullOrEmpty(AgentSessionid))
            {
                fnobj.ExecuteCommand(" insert into Client_chat_Login_log ([id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType]) select [id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType] from Client_chat_Login where Sessionid='" + SqlSafe(sessionid) + "'  delete from Client_chat_Login where Sessionid='" + SqlSafe(sessionid) + "' ");
            }
        }
    }
    /// <summary>
    /// Relays the visitor's typing to the agent's OmniMessageKeyPress callback with a timestamp.
    /// Nothing is stored or written to a transcript.
    /// </summary>
    [HubMethodName("OnetoOneAgentKeyPress")]
    public void OnetoOneAgentKeyPress(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID)
    {
        Clients.Client(AgentConnectionid).OmniMessageKeyPress(Message, Chat_Type, sessionid, Connectionid, "Chat User", "", "", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), AgentSessionid, PID);
    }
    /// <summary>
    /// Agent-side close. It only notifies the visitor's connection through DisposeByAgent and
    /// changes no database row.
    /// </summary>
    [HubMethodName("ChatDisposeByAgent")]
    public void ChatDisposeByAgent(string Connectionid, string sessionid, string AgentSessionid, string AgentConnectionid)
    {
        Clients.Client(Connectionid).DisposeByAgent(Connectionid, sessionid, AgentSessionid, AgentConnectionid);

    }
    /// <summary>
    /// Agent reply to a conversation on any channel. Only connections opened with an AgentsessionId
    /// query value are served; any other caller returns silently before anything is stored.
    /// </summary>
    [HubMethodName("OnetoOneClient")]
    public void OnetoOneClient(string jsonObj)
    {

        if (Context.QueryString["AgentsessionId"] == null)
            return;
        DataTable dt = new DataTable();
        OneToOneClientClass res = JsonConvert.DeserializeObject<OneToOneClientClass>(jsonObj);
        // The row is inserted before delivery. SELECT SCOPE_IDENTITY() returns its new id as
        // Recordid, which is passed to the WhatsApp senders below.
        string Recordid = fnobj.ExecuteScalarString(" insert into process_" + fnobj.StringToInt(res.PID) + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlSafe(res.ChatType) + "',N'" + res.Message.Replace("'", "") + "','Agent','" + SqlSafe(res.sessionid) + "','" + SqlSafe(res.ip) + "') SELECT SCOPE_IDENTITY()");

        // Dispatch by channel. For social channels, Connectionid carries the page or account id
        // and sessionid carries the external user id, matching how SendMsgToAgentOmni fills
        // OMNI_ID and ClientId. "facebook attachment" and "whatsapp attachment" are matched
        // case-insensitively, and the other names exactly. A type that matches no branch is still
        // stored, transcribed and broadcast.
        if (res.ChatType == "CHAT" || res.ChatType == "CHAT ATTACHMENT")
        {
            Clients.Client(res.Connectionid).broadcastMessage(res.Message, res.Connectionid, res.sessionid, res.AgentSessionid, res.ChatType, "", res.AgentConnectionid, "", "");
        }
        else if (res.ChatType == "FB" || res.ChatType == "FB_Comment" || res.ChatType == "facebook" || res.ChatType.ToLower() == "facebook attachment")
        {
            // FB_Comment replies to a comment, an attachment type sends Message as an attachment,
            // and the other Facebook types send plain text.
            if (res.ChatType == "FB_Comment")
                FBOBJ.FaceBookSendComment(res.Message, res.sessionid, res.Connectionid);
            else if (res.ChatType.ToLower() == "facebook attachment")
                FBOBJ.FaceBookSendAttachement(res.Message, res.sessionid, res.Connectionid);
            else
                FBOBJ.FaceBookSendMsg(res.Message, res.sessionid, res.Connectionid);
        }
        else if (res.ChatType == "twitter")
        {
            // The twitter helper is built for the account held in Connectionid and replies by
            // direct message to the user held in sessionid.
            twitter tw = new twitter(res.Connectionid);
            tw.ReplyAsADirectMessage(res.Message, res.sessionid);
        }
        else if (res.ChatType == "whatsapp" || res.ChatType.ToLower() == "whatsapp attachment")
        {
            if (res.ChatType == "whatsapp")
            {
                // Plain WhatsApp text and attachments use different senders. For an attachment,
                // Message is passed as the second argument and the other text arguments are empty.
                whatsapp.ReplyMessageOnWhatsApp(res.Message, res.sessionid, res.Connectionid, Recordid);
            }
            else {
                whatsapp.SendMessageWithAttachment("", res.Message, "",res.sessionid, res.Connectionid, Recordid);
            }
        }
        // The transcript and the Agents group broadcast run for every channel, with "Agent" as the
        // sender.
        GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), res.Message, "Agent", res.sessionid, res.AgentSessionid, res.ChatType);
        Clients.Group("Agents").OmniBroadcast(res.AgentConnectionid, res.Message, res.ChatType, res.sessionid, res.Connectionid, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), res.AgentSessionid, res.PID, "Agent");
    }
    /// <summary>
    /// An admin message reaches only the agent's connection, not the visitor. It is stored with
    /// SendBy 'Admin' and the Agent_Name from the calling connection's query string.
    /// </summary>
    [HubMethodName("OnetoOneAdmin")]
    public void OnetoOneAdmin(string Message, string Connectionid, string sessionid, string AgentSessionid, string Chat_Type, string Request_from, string AgentConnectionid, string PID, string ip)
    {
        OmniMessageClass OCLASS = new OmniMessageClass();
        OCLASS.Message = Message;
        OCLASS.from = Chat_Type;
        OCLASS.ClientId = sessionid;
        OCLASS.OMNI_ID = Connectionid;
        OCLASS.ClientName = "Chat User";
        OCLASS.ClientMailId = "";
        OCLASS.ClientPhoneNo = "";
        OCLASS.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
        OCLASS.AgentSessionid = AgentSessionid;
        OCLASS.PID = PID;
        OCLASS.CID = "";
        OCLASS.CampaignName = "";
        OCLASS.ProfileImage = "";
        Clients.Client(AgentConnectionid).OmniMessage(JsonConvert.SerializeObject(OCLASS));
        GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), Message, "Admin", sessionid, AgentSessionid, Chat_Type);
        fnobj.ExecuteCommand(" insert into process_" + fnobj.StringToInt(PID) + "_Omni (ChatType, msg, SendBy,session_id,ip,Agent_Name) values ('" + SqlSafe(Chat_Type) + "',N'" + Message.Replace("'", "") + "','Admin','" + SqlSafe(sessionid) + "','" + SqlSafe(ip) + "','" + SqlSafe(GetAgentName()) + "')");
    }
    /// <summary>
    /// Typing indicator from an agent. For Twitter, clientid selects the account and Connectionid
    /// the recipient. For Facebook, the two are passed in the order (Connectionid, clientid). Any
    /// other chat type goes to the SignalR connection clientid.
    /// </summary>
    [HubMethodName("SendTypingNotiFicationToClient")]
    public void SendTypingNotiFicationToClient(string clientid, string Connectionid, string AgentName, string chatType)
    {
        if (chatType == "twitter")
        {
            twitter tw = new twitter(clientid);
            tw.DirectMessageTypingIndiator(Connectionid);
            return;
        }
        else if (chatType == "facebook")
        {
            FBOBJ.FaceBookSendTyping(Connectionid, clientid);
            return;
        }
        Clients.Client(clientid).GetKeyPressEventFromAgent(Connectionid, AgentName);
    }
    /// <summary>
    /// Returns the Agent_Name query value of the calling connection, or an empty string when it is
    /// absent.
    /// </summary>
    public string GetAgentName()
    {
        if (Context.QueryString["Agent_Name"] != null)
            return Context.QueryString["Agent_Name"];
        else
            return "";
    }
    /// <summary>
    /// Linear scan that returns the stored set itself for the first session containing the
    /// connection, not a copy. It returns an empty sequence when no session contains it.
    /// </summary>
    public static IEnumerable<string> GetAllConnectionIds(string connectionId)
    {
        foreach (var item in sessions)
        {
            if (item.Value.Contains(connectionId))
            {
                return item.Value;
            }
        }
        return Enumerable.Empty<string>();
    }
    /// <summary>
    /// A reconnect re-registers the connection, so database connection ids and the sessions entry
    /// follow the current connection.
    /// </summary>
    public override System.Threading.Tasks.Task OnReconnected()
    {
        EnsureGroups();
        return base.OnReconnected();
    }
    public override Task OnConnected()
    {
        EnsureGroups();
        return base.OnConnected();
    }

    /// <summary>
    /// A connection with SessionId is a visitor and one with AgentsessionId is an agent; if both
    /// are present, the visitor handling wins. Every exception is swallowed, so a failed query
    /// leaves later steps undone while the connection still opens.
    /// </summary>
    private void EnsureGroups()
    {
        HashSet<string> val = null;
        var sessionId = Context.QueryString[SessionId];
        var sessionId_Emailid = Context.QueryString["Emailid"];
        var connectionId = this.Context.ConnectionId;
        // The global hub context can address any connection by id, including connections other
        // than the caller.
        var hub = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        try
        {
            if (Context.QueryString[SessionId] != null)
            {
                // The select runs before the update, so dt still holds the visitor's previous
                // Connection_id. The agent can then swap the old id for the new one.
                DataTable dt = fnobj.GetData("SELECT  Agent_Connectionid,Connection_id,Client_chat_Login.Sessionid FROM Client_chat_Login JOIN Chat_Mapping_Master ON Client_chat_Login.Sessionid =Chat_Mapping_Master.Sessionid WHERE EmailId='" + SqlSafe(sessionId_Emailid) + "'");
                // Only CHAT rows for this email are updated, which also overwrites their Sessionid
                // with the one from the query string.
                fnobj.ExecuteCommand("update Client_chat_Login set Connection_id='" + SqlSafe(Context.ConnectionId) + "',Sessionid='" + SqlSafe(sessionId) + "' where ChatType='CHAT' AND emailid='" + SqlSafe(sessionId_Emailid) + "'");
                if (dt.Rows.Count > 0)
                {
                    // Only the first mapping row's agent is told. It receives the old connection
                    // id, the new one and the session id.
                    hub.Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).ConnectionUpdate(dt.Rows[0]["Connection_id"].ToString(), Context.ConnectionId, dt.Rows[0]["Sessionid"].ToString());
                }
            }
            else if (Context.QueryString["AgentsessionId"] != null)
            {
                // Collects the visitors mapped to this agent that have a connection id, so each
                // can be given the agent's new connection id.
                DataTable dt = fnobj.GetData("SELECT  Agent_Connectionid,Connection_id FROM Client_chat_Login JOIN Chat_Mapping_Master ON Client_chat_Login.Sessionid =Chat_Mapping_Master.Sessionid WHERE AgentSessionid='" + SqlSafe(Context.QueryString["AgentsessionId"]) + "' and Connection_id IS NOT NUll ");
                // Creates a mapping row on the agent's first connection, or otherwise updates its
                // connection id, in a single batch.
                fnobj.ExecuteCommand("if not exists(select 1 from Chat_Mapping_Master where AgentSessionid='" + SqlSafe(Context.QueryString["AgentsessionId"]) + "') begin insert into Chat_Mapping_Master (AgentSessionid,CreateDate,Agent_Connectionid,Agent_name) values ('" + SqlSafe(Context.QueryString["AgentsessionId"]) + "',GETDATE(),'" + SqlSafe(Context.ConnectionId) + "','" + SqlSafe(Context.QueryString["Agent"]) + "') end else begin update Chat_Mapping_Master set Agent_Connectionid='" + SqlSafe(Context.ConnectionId) + "' where AgentSessionid='" + SqlSafe(Context.QueryString["AgentsessionId"]) + "' end");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The visitor-side ConnectionUpdate receives two arguments, the agent's
                    // previous connection id and the new one, unlike the three sent to agents.
                    hub.Clients.Client(dt.Rows[i]["Connection_id"].ToString()).ConnectionUpdate(dt.Rows[i]["Agent_Connectionid"].ToString(), Context.ConnectionId);
                }
            }
            // The first connection under a session creates its set. Repeated reconnects with the
            // same connection id are deduplicated by the HashSet.
            if (Context.QueryString[SessionId] != null)
            {
                if (!sessions.TryGetValue(sessionId, out val))
                {
                    val = sessions[sessionId] = new HashSet<string>();
                }
                val.Add(connectionId);
            }
            else
            {
                if (Context.QueryString["AgentsessionId"] != null)
                {
                    // Only agent connections join the Agents group, which receives every
                    // OmniBroadcast in this class.
                    Groups.Add(connectionId, "Agents");
                    if (!sessions.TryGetValue(Context.QueryString["AgentsessionId"], out val))
                    {
                        val = sessions[Context.QueryString["AgentsessionId"]] = new HashSet<string>();
                    }
                    val.Add(connectionId);
                }
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Static entry point for an inbound Facebook message. It runs outside any hub call, so it
    /// reaches agents through the global hub context. The procedure is called with type 'fb', the
    /// page id, the sender id and CID converted to an integer.
    /// </summary>
    public static void SendMsgToAgent(string msg, string from, string sender, string Page_ID, string CID)
    {
        DataTable dtAgent = new DataTable();
        FunctionClass fnc = new FunctionClass();
        IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        fbClass FBOBJ = new fbClass();
        OmniMessageClass OCL = new OmniMessageClass();
        string clientName = "";
        string clientEmailid = "";
        string clientPhone = "";
        dtAgent = fnc.GetData("exec dbo.OMNI_ASSIGN_CHAT 'fb','" + SqlSafe(Page_ID) + "','" + SqlSafe(sender) + "'," + fnc.StringToInt(CID));

        if (dtAgent.Rows.Count > 0)
        {
            // When FirstFBMsgFlag is "0", the visitor record is built: the name comes from the
            // profile, and the email and phone from the process tables. A Client_chat_Login row is
            // then inserted with this message as its notes.
            if (dtAgent.Rows[0]["FirstFBMsgFlag"].ToString() == "0")
            {
                // The "API ERROR Comment:" prefix is removed so that the rest of the text is
                // parsed as JSON. A first_name of "Ana" and a last_name of "Ruiz" give "Ana Ruiz".
                dynamic jsonObject = JsonConvert.DeserializeObject(FBOBJ.GetFaceBookUserProfile(Page_ID, sender).Replace("API ERROR Comment:", ""));
                if (jsonObject.first_name !=null)
                    clientName = jsonObject.first_name;
                if (jsonObject.last_name != null)
                    clientName += " " + jsonObject.last_name;
                // Looks up the sender's contact in the per-process master table through its
                // OmniChannel link, matched on the Facebook sender id.
                DataTable dt = fnc.GetData("SELECT Phone_No,SAN_EMAIL_ID,POC.UserName,POC.Email_Id FROM PROCESS_" + dtAgent.Rows[0]["PID"].ToString() + "_Master PM JOIN Process_" + dtAgent.Rows[0]["PID"].ToString() + "_OmniChannel POC ON PM.Master_Id=POC.Master_Id WHERE POC.Channel_Id = '" + SqlSafe(sender) + "'");
                if (dt.Rows.Count > 0)
                {
                    clientEmailid = dt.Rows[0]["Email_Id"].ToString();
                    if (clientEmailid == "")
                        clientEmailid = sender + "@facebook.com";
                    clientPhone = dt.Rows[0]["Phone_No"].ToString();
                    if (clientName == "")
                        clientName = dt.Rows[0]["UserName"].ToString();
                }
                else
                    clientEmailid = sender + "@facebook.com";
                if (clientName == "")
                    clientName = "Facebook User";
                fnc.ExecuteCommand("INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType,Sessionid) values ('" + clientEmailid.Replace("'", "") + "',N'" + clientName.Replace("'", "") + "',GETDATE(),'" + clientPhone.Replace("'", "") + "','facebook.com','" + msg.Replace("'", "") + "','" + SqlSafe(CID) + "','FB','" + sender.Replace("'", "") + "')");
            }
            // On later messages the profile is not fetched, so the agent sees "Facebook User" with
            // blank email and phone.
            if (clientName == "")
                clientName = "Facebook User";
            OCL.Message = msg;
            OCL.from = from;
            OCL.ClientId = sender;
            OCL.OMNI_ID = Page_ID;
            OCL.ClientName = clientName;
            OCL.ClientMailId = clientEmailid;
            OCL.ClientPhoneNo = clientPhone;
            OCL.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            OCL.AgentSessionid = "";
            OCL.PID = dtAgent.Rows[0]["PID"].ToString();
            OCL.CID = CID;
            OCL.CampaignName = dtAgent.Rows[0]["Campaign_Name"].ToString();
            OCL.ProfileImage = "";


            // The message is pushed to the assigned agent, written to the transcript with type
            // "fb", broadcast to Agents with type "FB" and no sender label, and stored with SendBy
            // 'User'.
            hub.Clients.Client(dtAgent.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(OCL));
            GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), msg, "Client", sender, dtAgent.Rows[0]["AgentSessionid"].ToString(), "fb");
            hub.Clients.Group("Agents").OmniBroadcast(dtAgent.Rows[0]["Agent_Connectionid"].ToString(), msg, "FB", sender, Page_ID, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dtAgent.Rows[0]["AgentSessionid"].ToString(), dtAgent.Rows[0]["PID"].ToString());
            fnc.ExecuteCommand(" insert into process_" + dtAgent.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id) values ('FB',N'" + msg.Replace("'", "") + "','User','" + SqlSafe(sender) + "')");

        }
        else 
        {
            // With no agent, only FB_Message gets the busy reply. Other kinds, such as comments,
            // get no reply.
            if (from=="FB_Message")
            FBOBJ.FaceBookSendMsg("All agents are busy we contact you shortly Thanks", sender, Page_ID);
        }
    }
    /// <summary>
    /// Channel-neutral version for facebook, whatsapp and twitter. The value of from is both the
    /// procedure's channel type and the stored ChatType, and Name and profileUrl come from the
    /// caller.
    /// </summary>
    public static void SendMsgToAgentOmni(string msg, string from, string sender, string Page_ID, string CID, string profileUrl, string Name)
    {
        DataTable dtAgent = new DataTable();
        FunctionClass fnc = new FunctionClass();
        fbClass FBOBJ = new fbClass();
        IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        OmniMessageClass OCL = new OmniMessageClass();
        string clientEmailid = "";
        string clientPhone = "";
        // A Facebook attachment is saved first, and SaveFileFromFB's result replaces msg for every
        // later step.
        if (profileUrl == "Attachment" && from == "facebook")
            msg = FBOBJ.SaveFileFromFB(msg, sender);
        dtAgent = fnc.GetData("exec dbo.OMNI_ASSIGN_CHAT '" + SqlSafe(from) + "','" + SqlSafe(Page_ID) + "','" + SqlSafe(sender) + "'," + fnc.StringToInt(CID));
        if (dtAgent.Rows.Count > 0)
        {
            if (dtAgent.Rows[0]["FirstFBMsgFlag"].ToString() == "0")
            {
                if (from == "facebook")
                {
                    dynamic jsonObject = JsonConvert.DeserializeObject(FBOBJ.GetFaceBookUserProfile(Page_ID, sender).Replace("API ERROR Comment:", ""));
                    if (jsonObject.first_name != null)
                        Name = jsonObject.first_name;
                    if (jsonObject.last_name != null)
                        Name += " " + jsonObject.last_name;
                }
                DataTable dt = new DataTable();
                bool iswhatsappnumberrefer = true;
               
                
                // A WhatsApp sender is matched on its last 10 digits, so "919876543210" searches
                // for "9876543210". A master row with a non-empty SAN_EMAIL_ID skips the
                // OmniChannel lookup; otherwise that lookup replaces dt.
                if (from == "whatsapp")
                {
                    string numbertofind= sender;
                    if (sender.Length > 10)
                        numbertofind = numbertofind.Substring(numbertofind.Length - 10);
                    dt = fnc.GetData("select SAN_Caller_Name UserName,SAN_EMAIL_ID,Phone_No,'' Email_Id from Process_" + dtAgent.Rows[0]["PID"].ToString() + "_Master where Phone_No='" + SqlSafe(numbertofind) + "'");
                    if (dt.Rows.Count > 0 && dt.Rows[0]["SAN_EMAIL_ID"].ToString() != "")
                    {
                        iswhatsappnumberrefer = false;
                    }
                }
                if (iswhatsappnumberrefer)
                {
                    
                        dt = fnc.GetData("SELECT Phone_No,SAN_EMAIL_ID,POC.UserName,POC.Email_Id FROM PROCESS_" + dtAgent.Rows[0]["PID"].ToString() + "_Master PM JOIN Process_" + dtAgent.Rows[0]["PID"].ToString() + "_OmniChannel POC ON PM.Master_Id=POC.Master_Id WHERE POC.Channel_Id = '" + SqlSafe(sender) + "'");
                    
                }
                if (dt.Rows.Count > 0)
                {
                    clientEmailid = dt.Rows[0]["Email_Id"].ToString();
                    if (clientEmailid == "")
                        clientEmailid = dt.Rows[0]["SAN_EMAIL_ID"].ToString();
                    if (clientEmailid == "")
                        clientEmailid = sender + "@" + from + ".com";
                    clientPhone = dt.Rows[0]["Phone_No"].ToString();
                    if (Name == "")
                        Name = dt.Rows[0]["UserName"].ToString();
                }
                else
                    clientEmailid = sender + "@" + from + ".com";
                // With no stored phone, a WhatsApp sender's last 10 digits are used as the phone
                // number.
                if (from == "whatsapp" && clientPhone == "")
                {
                    clientPhone = sender;
                    if (sender.Length > 10)
                        clientPhone = clientPhone.Substring(clientPhone.Length - 10);
                }

                // A missing name becomes the channel plus " User", for example "whatsapp User".
                if (Name == "")
                    Name = from + " User";
                fnc.ExecuteCommand("INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType,Sessionid) values ('" + clientEmailid.Replace("'", "") + "',N'" + Name.Replace("'", "") + "',GETDATE(),'" + clientPhone.Replace("'", "") + "','" + SqlSafe(from) + ".com','" + msg.Replace("'", "") + "','" + SqlSafe(CID) + "','" + SqlSafe(from) + "','" + sender.Replace("'", "") + "')");
            }
            OCL.Message = msg;
            OCL.from = from;
            OCL.ClientId = sender;
            OCL.OMNI_ID = Page_ID;
            OCL.ClientName = Name;
            OCL.ClientMailId = clientEmailid;
            OCL.ClientPhoneNo = clientPhone;
            OCL.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            OCL.AgentSessionid = "";
            OCL.PID = dtAgent.Rows[0]["PID"].ToString();
            OCL.CID = CID;
            OCL.CampaignName = dtAgent.Rows[0]["Campaign_Name"].ToString();
            // profileUrl is passed through as the profile image. For a Facebook attachment its
            // value is "Attachment".
            OCL.ProfileImage = profileUrl;
            hub.Clients.Client(dtAgent.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(OCL));
            GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), msg, "Client", sender, dtAgent.Rows[0]["AgentSessionid"].ToString(), from);
            hub.Clients.Group("Agents").OmniBroadcast(dtAgent.Rows[0]["Agent_Connectionid"].ToString(), msg, from, sender, Page_ID, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dtAgent.Rows[0]["AgentSessionid"].ToString(), dtAgent.Rows[0]["PID"].ToString());
            fnc.ExecuteCommand(" insert into process_" + dtAgent.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id) values ('" + SqlSafe(from) + "',N'" + msg.Replace("'", "") + "','User','" + SqlSafe(sender) + "')");
        }   
        else
        {
            // A result of zero or less is taken to mean the sender has no Client_chat_Login row
            // yet, so one is created for the waiting conversation.
            if (fnc.ExecuteScalar("SELECT 1 FROM Client_chat_Login WHERE Sessionid='" + SqlSafe(sender) + "'") <= 0)
            {
                // With no assignment row, the process id comes from OMNI_Setup through the CID,
                // for the contact lookup.
                string Pid = fnc.ExecuteScalarString("SELECT Pid FROM OMNI_Setup WHERE CID=" + fnc.StringToInt(CID));

                if (from == "facebook")
                {
                    dynamic jsonObject = JsonConvert.DeserializeObject(FBOBJ.GetFaceBookUserProfile(Page_ID, sender).Replace("API ERROR Comment:", ""));
                    if (jsonObject.first_name != null)
                        Name = jsonObject.first_name;
                    if (jsonObject.last_name != null)
                        Name += " " + jsonObject.last_name;
                }
                DataTable dt = fnc.GetData("SELECT Phone_No,SAN_EMAIL_ID,POC.UserName,POC.Email_Id FROM PROCESS_" + fnc.StringToInt(Pid) + "_Master PM JOIN Process_" + fnc.StringToInt(Pid) + "_OmniChannel POC ON PM.Master_Id=POC.Master_Id WHERE POC.Channel_Id = '" + SqlSafe(sender) + "'");
                if (dt.Rows.Count > 0)
                {
                    clientEmailid = dt.Rows[0]["Email_Id"].ToString();
                    if (clientEmailid == "")
                        clientEmailid = sender + "@" + from + ".com";
                    clientPhone = dt.Rows[0]["Phone_No"].ToString();
                    if (Name == "")
                        Name = dt.Rows[0]["UserName"].ToString();
                }
                else
                    clientEmailid = sender + "@" + from + ".com";
                // Unlike the assigned path, this fallback keeps the whole sender number as the
                // phone, without trimming it to 10 digits.
                if (from == "whatsapp" && clientPhone == "")
                {
                    clientPhone = sender;
                }
                if (Name == "")
                    Name = from + " User";
                fnc.ExecuteCommand("INSERT INTO Client_chat_Login (emailid,name,StartDate,Phone,URL,Notes,CID,ChatType,Sessionid) values ('" + clientEmailid.Replace("'", "") + "',N'" + Name.Replace("'", "") + "',GETDATE(),'" + clientPhone.Replace("'", "") + "','" + SqlSafe(from) + ".com','" + msg.Replace("'", "") + "','" + SqlSafe(CID) + "','" + SqlSafe(from) + "','" + sender.Replace("'", "") + "')");
            }
            else
            {
                // A waiting sender's message is appended to Notes after a space, so the agent
                // later assigned by AutoAssignChat receives the accumulated text.
                fnc.ExecuteCommand("Update Client_chat_Login SET Notes=Notes+' '+'" + msg.Replace("'", "") + "' WHERE Sessionid='" + SqlSafe(sender) + "'");
            }

            // Sends the configured auto-reply on the sender's channel, or the default busy text
            // when the lookup returns an empty string. The facebook branch reads the
            // Twitter_AutoResponse_onDirectMessage column, matched on Twitter_Id against the page
            // id.
            if (from == "twitter")
            {
                twitter tw = new twitter(Page_ID);
                string replyTextMsg = fnc.ExecuteScalarString("select Twitter_AutoResponse_onDirectMessage from OMNI_Setup WHERE Twitter_Id='" + SqlSafe(Page_ID) + "'");
                if (replyTextMsg != "")
                    tw.ReplyAsADirectMessage(replyTextMsg, sender);
                else
                    tw.ReplyAsADirectMessage("All agents are busy we contact you shortly Thanks", sender);
            }
            else if (from == "facebook")
            {
                string replyTextMsg = fnc.ExecuteScalarString("select Twitter_AutoResponse_onDirectMessage from OMNI_Setup WHERE Twitter_Id='" + SqlSafe(Page_ID) + "'");
                if (replyTextMsg != "")
                    FBOBJ.FaceBookSendMsg(replyTextMsg, sender, Page_ID);
                else
                    FBOBJ.FaceBookSendMsg("All agents are busy we contact you shortly Thanks", sender, Page_ID);
            }
            else
            {
                // Any other channel uses the WhatsApp auto-response looked up by WhatsAppNo, and
                // passes "1" as the record id.
                string replyTextMsg = fnc.ExecuteScalarString("select WhatsAppAutoResponse from OMNI_Setup WHERE WhatsAppNo='" + SqlSafe(Page_ID) + "'");
                if (replyTextMsg != "")
                {
                    whatsapp.ReplyMessageOnWhatsApp(replyTextMsg, sender, Page_ID,"1");
                }
                else
                    whatsapp.ReplyMessageOnWhatsApp("All agents are busy we contact you shortly Thanks", sender, Page_ID, "1");
            }
        }
    }
    /// <summary>
    /// Retries assignment for a waiting conversation. A web-chat visitor is assigned only if its
    /// connection is still alive; if the connection is not alive, the visitor's row is archived. An
    /// empty ConnectionId skips the liveness check.
    /// </summary>
    public static void AutoAssignChat(string sessionid, string Request_from, string ChatType, string ConnectionId)
    {
        DataTable dt = new DataTable();
        FunctionClass fnc = new FunctionClass();
        IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();

        OmniMessageClass OCLASS = new OmniMessageClass();
        bool isAlive = false;

        if (!string.IsNullOrEmpty(ConnectionId))
        {
            try
            {
                // When the heartbeat has no connection with this id, FirstOrDefault returns null
                // and reading IsAlive throws. The catch leaves isAlive false, so the visitor row
                // is archived.
                isAlive = (from connection in GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>().GetConnections()
                           where connection.ConnectionId == ConnectionId
                           select connection).FirstOrDefault().IsAlive;
            }
            catch { }
        }
        if (isAlive || string.IsNullOrEmpty(ConnectionId))
        {
            if (!string.IsNullOrEmpty(sessionid))
            {
                DataTable dtchat = fnc.GetData(" select top 1 * from Client_chat_Login where sessionid='" + SqlSafe(sessionid) + "'");
                // The channel type stored on the visitor row is passed to the procedure. Rows[0]
                // is read without a check, so sessionid must have a Client_chat_Login row.
                dt = fnc.GetData("exec dbo.OMNI_ASSIGN_CHAT '" + dtchat.Rows[0]["chatType"].ToString() + "','" + SqlSafe(Request_from) + "','" + SqlSafe(sessionid) + "'");

                if (dt.Rows.Count > 0)
                {
                    OCLASS.Message = dtchat.Rows[0]["Notes"].ToString();
                    OCLASS.from = dtchat.Rows[0]["ChatType"].ToString();
                    OCLASS.ClientId = sessionid;
                    // Web chat targets the visitor's stored Connection_id; other channels use
                    // Request_from. The same value is also the SignalR target of the "agentid"
                    // message below.
                    OCLASS.OMNI_ID = dtchat.Rows[0]["chatType"].ToString().ToLower() == "chat" ? dtchat.Rows[0]["Connection_id"].ToString() : Request_from ;
                    OCLASS.ClientName = dtchat.Rows[0]["name"].ToString();
                    OCLASS.ClientMailId = dtchat.Rows[0]["emailid"].ToString();
                    OCLASS.ClientPhoneNo = dtchat.Rows[0]["phone"].ToString();
                    OCLASS.ChatTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                    OCLASS.AgentSessionid = dt.Rows[0]["AgentSessionid"].ToString();
                    OCLASS.PID = dt.Rows[0]["PID"].ToString();
                    OCLASS.CID = dt.Rows[0]["CID"].ToString();
                    OCLASS.CampaignName = dt.Rows[0]["Campaign_Name"].ToString();
                    OCLASS.ProfileImage = "";
                    hub.Clients.Client(OCLASS.OMNI_ID).broadcastMessage("agentid", OCLASS.OMNI_ID, sessionid, OCLASS.AgentSessionid, "", "", dt.Rows[0]["Agent_Connectionid"].ToString(), OCLASS.PID, "");
                    hub.Clients.Client(dt.Rows[0]["Agent_Connectionid"].ToString()).OmniMessage(JsonConvert.SerializeObject(OCLASS));
                    GetXmlFile(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss tt"), OCLASS.Message, "Client", sessionid, dt.Rows[0]["AgentSessionid"].ToString(), OCLASS.from);
                    // The accumulated notes are stored as one Client row with an empty ip.
                    fnc.ExecuteCommand(" insert into process_" + dt.Rows[0]["PID"].ToString() + "_Omni (ChatType, msg, SendBy,session_id,ip) values ('" + SqlSafe(OCLASS.from) + "',N'" + OCLASS.Message.Replace("'", "") + "','Client','" + SqlSafe(sessionid) + "','')");

                }
            }
        }
        else
        {
            // The visitor's connection is gone, so the row is copied to the log table and deleted,
            // as on a client close.
            fnc.ExecuteCommand(" insert into Client_chat_Login_log ([id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType]) select [id], [Emailid], [Name], [Connection_id], [Sessionid], [StartDate], [EndDate], [Phone], [URL], [Notes], [CID], [ChatType] from Client_chat_Login where Sessionid='" + SqlSafe(sessionid) + "'  delete from Client_chat_Login where Sessionid='" + SqlSafe(sessionid) + "' ");
        }
    }
    /// <summary>
    /// Synchronized on a static method locks on the type, so only one GetXmlFile runs at a time in
    /// the process. This serializes the read-modify-write of transcript files.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void GetXmlFile(string date, string message, string sendby, string sessionid, string agentsessionid, string Chat_Type)
    {
        string chatFolder = System.IO.Path.GetFullPath(HttpContext.Current.Server.MapPath(@"~/chat/"));
        // One file per visitor and agent pair, for example abc_42.xml. An empty agent session
        // gives abc_.xml, so messages sent before assignment go to their own file.
        string cFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(chatFolder, sessionid + "_" + agentsessionid + ".xml"));
        string fileFolder = System.IO.Path.GetDirectoryName(cFile);
        // If the combined name resolves to any directory other than the chat folder itself, for
        // example a sessionid containing ..\ or a subfolder, nothing is written.
        if (fileFolder == null || !string.Equals(fileFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), chatFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // DataSet infers a "chat" table from the Chats/chat layout this method writes. A new row
        // is added and the whole file is rewritten, so each append costs a full read and write.
        if (System.IO.File.Exists(cFile))
        {
            DataSet xmlData = new DataSet();
            xmlData.ReadXml(cFile);
            DataRow dr = xmlData.Tables[0].NewRow();
            dr["date"] = date;
            dr["message"] = message;
            dr["sendby"] = sendby;
            dr["client"] = sessionid;
            dr["agent"] = agentsessionid;
            dr["Chat_Type"] = Chat_Type;
            xmlData.Tables[0].Rows.Add(dr);
            xmlData.WriteXml(cFile);
        }
        else
        {
            // The first message creates a Chats root holding one chat element. WriteEndDocument
            // closes the still-open Chats element.
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(cFile))
            {

                writer.WriteStartDocument();
                writer.WriteStartElement("Chats");
                writer.WriteStartElement("chat");
                writer.WriteElementString("date", date);
                writer.WriteElementString("message", message);
                writer.WriteElementString("sendby", sendby);
                writer.WriteElementString("client", sessionid);
                writer.WriteElementString("agent", agentsessionid);
                writer.WriteElementString("Chat_Type", Chat_Type);
                writer.WriteEndElement();



                writer.WriteEndDocument();
            }
        }
    }
    /// <summary>
    /// Typing indicator from a social-channel user. The agent is found through Chat_Mapping_Master
    /// by the sender's session id, and nothing is sent when no mapping exists. The agent sees the
    /// name as the channel plus " User".
    /// </summary>
    public static void SentTypingNotificationToAgent(string msg, string from, string sender, string Page_ID, string CID, string profileUrl, string Name)
    {
        FunctionClass fnc = new FunctionClass();
        IHubContext hub = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
        DataTable dtAgent = fnc.GetData("select Agent_Connectionid,AgentSessionid from chat_mapping_master WHERE Sessionid='" + SqlSafe(sender) + "'");
        if (dtAgent.Rows.Count > 0)
        {
            hub.Clients.Client(dtAgent.Rows[0]["Agent_Connectionid"].ToString()).OmniMessageKeyPress(msg, from, sender, "", from + " User", "", "", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), dtAgent.Rows[0]["AgentSessionid"].ToString(), "");

        }
    }
}
