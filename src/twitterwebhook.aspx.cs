/*
 * Receives a Twitter webhook POST, parses its JSON body and forwards incoming direct messages and
 * typing indicators to agents through ChatHub, tagged with a campaign id resolved for the
 * receiving account. Page_Load gathers the headers and body, then calls GetCampaignId before
 * dispatching, because every forward call passes CID. The body and headers, or the error message,
 * are logged in the finally block whatever happens.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Net.Mail;
using System.Web.Profile;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using System.Web;

public partial class twitterwebhook : System.Web.UI.Page
{
    FunctionClass FunctionClassObj = new FunctionClass();
    /// <summary>
    /// Set by GetCampaignId and read by the ChatHub calls within the same request.
    /// </summary>
    string CID = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        String jsondata = "";
        String Headers = "";
        try
        {
            foreach (string key in HttpContext.Current.Request.Headers.AllKeys)
            {
                Headers += key + ":" + HttpContext.Current.Request.Headers[key] + "##";
            }
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.InputStream))
            {
                jsondata = stream.ReadToEnd();
            }
            JObject json = JObject.Parse(jsondata);
            // Drives both the campaign lookup and the filter that skips messages sent by this same
            // id.
            string ForUserId = (string)json["for_user_id"];
            GetCampaignId(ForUserId);
            if (json["direct_message_events"] != null)
            {
                foreach (JToken item in json["direct_message_events"])
                {
                    // Only message_create events whose sender differs from ForUserId are
                    // forwarded.
                    if ((string)item["type"] == "message_create" && (string)item["message_create"]["sender_id"] != ForUserId)
                    {
                        ChatHub.SendMsgToAgentOmni((string)item["message_create"]["message_data"]["text"], "twitter", (string)item["message_create"]["sender_id"], ForUserId, CID, "", "");
                    }
                }
            }
            if (json["direct_message_indicate_typing_events"] != null)
            {
                foreach (JToken item in json["direct_message_indicate_typing_events"])
                {
                    ChatHub.SentTypingNotificationToAgent("", "twitter", (string)item["sender_id"], ForUserId, CID, "", "");
                }
            }
        }
        catch (Exception ex)
        {
            // Replaces the collected headers, so the log row stores the error text; jsondata keeps
            // whatever was read, possibly empty.
            Headers = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, with the values passed as parameters.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),@json_Data,@Headers)", new SqlParameter("@json_Data", jsondata), new SqlParameter("@Headers", Headers));
        }
    }
    private void GetCampaignId(string PageId)
    {
        // Null becomes empty and single quotes are doubled so the id stays inside the SQL string
        // literal.
        CID = this.FunctionClassObj.ExecuteScalarString("SELECT CID FROM OMNI_Setup WHERE Twitter_Id='" + (PageId ?? "").Replace("'", "''") + "'");
        if (CID == "")
        {
            // Fallback campaign used when no OMNI_Setup row matches this Twitter account.
            CID = "56";
        }
    }
}
