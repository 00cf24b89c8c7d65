/*
 * Backs the agent chat page. On first load it puts the caller's address and the process's Remarks
 * setting into hidden fields, and it exposes static page methods that client script calls. These
 * methods save a disposition, list dispositions and breaks, and read chat logs, history and
 * shortcuts. Each method creates its own FunctionClass and returns DataTables or DataSets
 * serialized to JSON. SaveDataOnDB inserts the log row, may auto-assign the oldest unmapped chat,
 * then forwards the result to the process's save URL when one is configured.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using System.Data;
using System.Runtime.InteropServices;
using System.Net;
using System.Diagnostics;
using System.IO;

public partial class ClientChat : System.Web.UI.Page
{

    #region Declare
    #region User Profile
    protected global::System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }
    #endregion
    #region Application Instance
    protected global::System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

    /// <summary>
    /// Only Page_Load uses this instance; the static web methods run without a page object, so each
    /// one creates its own.
    /// </summary>
    FunctionClass FunctionClassObj = new FunctionClass();
    protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

    protected global::System.Web.UI.WebControls.HiddenField IP;
    protected global::System.Web.UI.WebControls.HiddenField IsRemarks;

    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    #endregion
    #endregion

    #region Page Load
    protected void Page_Load(object sender, EventArgs e)
    {
        // Runs only on the first request, so postbacks keep the values already sent to the
        // browser.
        if (!IsPostBack)
        {
            IP.Value = System.Web.HttpContext.Current.Request.UserHostAddress;
            // Stores the Allow_Null flag of the Remarks field for the process given by the PID
            // query-string value.
            IsRemarks.Value = FunctionClassObj.ExecuteScalarString("select Allow_Null from Process_Log WHERE PID=" + FunctionClassObj.StringToInt(Request.QueryString["PID"]) + " AND Field_Name='Remarks'");
        }
    }
    #endregion

    #region WebMethod

    [System.Web.Services.WebMethod]
    public static string SaveDataOnDB(string PhoneNo, string EmailID, string AgentName, string Disposition, string PID, string ClientId, string StartTime, string AgenteSessionID, string BreakType, string ClientName, string CID,string Remarks, string IsRemarks)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        // The procedure arguments are positional, so their order must match the procedure. Numbers
        // go through SqlNumber, so "abc" becomes 0, and text goes through SqlText inside quotes.
        // The returned PK_ID is forwarded later as LogId.
        int PK_ID = FunctionClassObj.ExecuteScalar("sp_INSERTRecordForOmin " + SqlNumber(PID) + ",'" + SqlText(PhoneNo) + "','" + SqlText(EmailID) + "','" + SqlText(AgentName) + "','" + SqlText(StartTime) + "','" + SqlText(ClientId) + "','" + SqlText(Disposition) + "','" + SqlText(AgenteSessionID) + "','" + SqlText(BreakType) + "','" + SqlText(ClientName) + "'," + SqlNumber(CID) + ",'" + SqlText(Remarks) + "','" + SqlText(IsRemarks) + "'");
        // Only an empty BreakType triggers auto-assignment; a null BreakType is not equal to ""
        // and skips it.
        if (BreakType == "")
        {
            // Takes the login with the earliest StartDate that has no Chat_Mapping_Master row. It
            // picks the channel-specific address column by ChatType and turns a null Connection_id
            // into an empty string.
            DataTable dt = FunctionClassObj.GetData(@"select top 1 Client_chat_Login.Sessionid,
                                    CASE WHEN ChatType='Chat' THEN URL 
                                    WHEN ChatType='facebook' THEN FB_Page_Id 
                                    WHEN ChatType='twitter' THEN Twitter_Id
                                    WHEN ChatType='whatsapp' THEN WhatsAppNo END URl
                                    ,ChatType,ISNULL(Connection_id,'') Connection_id FROM Client_chat_Login 
                                    LEFT join Chat_Mapping_Master on Chat_Mapping_Master.Sessionid = Client_chat_Login.Sessionid
					                JOIN OMNI_Setup ON Client_chat_Login.CID=OMNI_Setup.CID WHERE Chat_Mapping_Master.Sessionid IS NULL
                                    order by StartDate asc");

            if (dt.Rows.Count > 0)
            {
                // The query aliases the column "URl", but DataRow lookup by name ignores case, so
                // "URL" finds it.
                ChatHub.AutoAssignChat(dt.Rows[0]["Sessionid"].ToString(), dt.Rows[0]["URL"].ToString(), dt.Rows[0]["ChatType"].ToString(), dt.Rows[0]["Connection_id"].ToString());
            }
        }
        String CallThird = FunctionClassObj.ExecuteScalarString("SELECT Save_Url FROM Process WHERE pid=" + SqlNumber(PID));
        if (CallThird != "")
        {
            // Each value is URL-encoded so that characters such as & or spaces in remarks cannot
            // split the query string.
            string SaveComment = "CallFrom=Omni" + "&PhoneNo=" + HttpUtility.UrlEncode(PhoneNo) + "&EmailId=" + HttpUtility.UrlEncode(EmailID) + "&PID=" + HttpUtility.UrlEncode(PID) + "&LogId=" + PK_ID + "&Disposition=" + HttpUtility.UrlEncode(Disposition) + "&ClientName=" + HttpUtility.UrlEncode(ClientName) + "&CID=" + HttpUtility.UrlEncode(CID) + "&Remarks=" + HttpUtility.UrlEncode(Remarks);
            // A bare "save.aspx" becomes "save.aspx?CallFrom=Omni&...", while "save.aspx?a=1" gets
            // "&CallFrom=Omni&..." appended instead.
            if (!CallThird.Contains("?"))
            {
                CallThird = CallThird + "?" + SaveComment;
            }
            else
            {
                CallThird = CallThird + "&" + SaveComment;
            }
            CallThirdPartyUrl(CallThird);
        }
        // This fixed reply is returned whatever the third-party call did, because
        // CallThirdPartyUrl swallows its errors.
        return "{success}";
    }
    

    [System.Web.Services.WebMethod]
    public static string GetDisposition(string PID)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        return JsonConvert.SerializeObject(FunctionClassObj.GetData("SELECT Call_Status FROM CallStatus WHERE PID=" + SqlNumber(PID)));
    }

    [System.Web.Services.WebMethod]
    public static string GetBreaks(string PID)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        return JsonConvert.SerializeObject(FunctionClassObj.GetData("SELECT Agent_Break_Master.Break_Id,Break_Name FROM Agent_Break_Master JOIN Process_Break ON Process_Break.Break_Id=Agent_Break_Master.Break_Id WHERE Agent_Break_Master.Break_Id > 0 AND PID=" + SqlNumber(PID) + " ORDER BY Break_Name "));
    }

    [System.Web.Services.WebMethod]
    public static string GetChatLog(string sessionid, string agentsessionid)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        // A trailing separator is added so that the prefix check below cannot match a sibling
        // folder such as "chat2".
        string chatFolder = Path.GetFullPath(HttpContext.Current.Server.MapPath("./chat/"));
        if (!chatFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            chatFolder += Path.DirectorySeparatorChar;
        }
        // Session "abc" and agent session "7" resolve to chat/abc_7.xml under the page folder.
        string location = Path.GetFullPath(Path.Combine(chatFolder, sessionid + "_" + agentsessionid + ".xml"));
        // A name containing ".." that resolves outside the chat folder is rejected before any file
        // is read.
        if (!location.StartsWith(chatFolder, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Invalid chat session.");
        }
        DataSet dataSet = new DataSet();
        // ReadXml throws if no log file exists for the pair.
        dataSet.ReadXml(location);
        return JsonConvert.SerializeObject(dataSet);
    }

    [System.Web.Services.WebMethod]
    public static string GetChatHistory(string phoneno, string email, string PID)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        // The email filter is always applied and matches either email column; the phone filter is
        // added only when a phone number is given.
        string Wherecla = " AND (PO.Email_Id = '" + SqlText(email) + "' OR SAN_EMAIL_ID='" + SqlText(email) + "')";
        if (phoneno != "")
        {
            Wherecla = Wherecla + " AND PM.Phone_No = '" + SqlText(phoneno) + "'";
        }
        // The numeric PID selects per-process tables: "12" gives PROCESS_12_Log, Process_12_Master
        // and Process_12_OmniChannel, and non-numeric input gives the Process_0 tables.
        string ProcessId = SqlNumber(PID);
        // CallType is mapped to an icon name, with 'phone-square' for any type not listed.
        return JsonConvert.SerializeObject(FunctionClassObj.GetData("SELECT DISTINCT  CASE WHEN CallType = 'CHAT' THEN 'comments' WHEN CallType = 'FB CHAT' THEN 'facebook-square' WHEN CallType = 'TWITTER' THEN 'twitter-square' WHEN CallType = 'WHATSAPP' THEN 'whatsapp' ELSE 'phone-square' END CallType, CallStatus,Start_Time Log_Date,Agent_Name,Remarks,Log_Id  FROM PROCESS_" + ProcessId + "_Log PL JOIN Process_" + ProcessId + "_Master PM ON PM.Master_Id=PL.Master_Id JOIN Process_" + ProcessId + "_OmniChannel PO ON PM.Master_Id=PO.Master_Id WHERE 1=1 " + Wherecla + " ORDER BY LOG_ID DESC"));
    }
    [System.Web.Services.WebMethod]
    public static string GetChatHistoryLog(string PID, string LogId)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        
        // Rank is ordered by calendar date only, so messages from one day share a rank. Two
        // messages on one day and one the next give 1, 1, 3.
        return JsonConvert.SerializeObject(FunctionClassObj.GetData("SELECT msg,SendBy,Log_Date,Agent_Name,ChatType,Rank() over(order by Convert(date,Log_Date))[Rank] FROM Process_" + SqlNumber(PID) + "_Omni WHERE LogID=" + FunctionClassObj.StringToInt(LogId) + " order by Log_date asc;"));
    }
    [System.Web.Services.WebMethod]
    public static string GetChatShortCuts(string PID, string CID)
    {
        FunctionClass FunctionClassObj = new FunctionClass();
        // A CID list of "3,x,5" becomes IN(3,0,5), and an empty CID gives IN(NULL), which matches
        // no rows.
        return JsonConvert.SerializeObject(FunctionClassObj.GetData("SELECT msg,ShortCuts,CID FROM Chat_ShortCuts WHERE PID='" + SqlText(PID) + "' AND CID IN(" + SqlNumberList(CID) + ")"));
    }
    #endregion
    #region Call Third Party Save Method
    /// <summary>
    /// The response body is read to the end and then discarded. Any exception from creating the
    /// request, sending it or reading the response is ignored.
    /// </summary>
    public static void CallThirdPartyUrl(string URl)
    {
        try
        {
            HttpWebRequest HttpWebRequestObj = (HttpWebRequest)WebRequest.Create(URl);
            HttpWebRequestObj.Method = "GET";
            using (var streamReader = new StreamReader(HttpWebRequestObj.GetResponse().GetResponseStream()))
            {
                streamReader.ReadToEnd();
            }
        }
        catch
        {

        }


    }

    #endregion
    #region Sql Values
    private static string SqlText(string value)
    {
        // Doubles each apostrophe, so "it's" becomes "it''s". Null stays null, which concatenates
        // as an empty string.
        return value == null ? null : value.Replace("'", "''");
    }

    private static string SqlNumber(string value)
    {
        int number;
        // When parsing fails, TryParse leaves 0, so null, empty or "abc" all yield "0".
        int.TryParse(value, out number);
        return number.ToString();
    }

    private static string SqlNumberList(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "NULL";
        }
        // Each comma-separated item is parsed on its own: "1, 2,z" yields "1,2,0".
        return string.Join(",", value.Split(',').Select(SqlNumber));
    }
    #endregion
}
