/*
 * Receives Facebook webhook POSTs, reads the raw JSON body and walks each entry. For each entry it
 * looks up the campaign id for the entry's page, then forwards message texts and attachment URLs,
 * plus comments added by others, to ChatHub, and passes leadgen changes to fbClass. The CID field
 * is set per entry by GetCampaignId before that entry's sends read it. Whatever happens, the raw
 * body and the headers, or the error message, are written to a log table.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Net.Mime;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class facebookwebhook : System.Web.UI.Page
{
    FunctionClass FunctionClassObj = new FunctionClass();

    /// <summary>
    /// Shared between GetCampaignId, which sets it, and Page_Load, which reads it when forwarding
    /// an entry's items.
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
                // Headers are flattened into one string, with each pair as key:value and pairs
                // separated by ##, so they fit a single log column.
                Headers += key + ":" + HttpContext.Current.Request.Headers[key] + "##";
            }
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.InputStream))
            {
                jsondata = stream.ReadToEnd();
            }
            JObject json = JObject.Parse(jsondata);
            foreach (JToken entry in json["entry"])
            {
                string PageId = (string)entry["id"];
                // This must run before the entry's messages are sent, or they would carry the
                // previous entry's campaign id.
                GetCampaignId(PageId);
                if (entry["messaging"] != null)
                {
                    foreach (JToken item in entry["messaging"])
                    {
                        JToken message = item["message"];
                        // Messaging events without a message object are skipped.
                        if (message == null)
                            continue;
                        if (message["text"] != null)
                            ChatHub.SendMsgToAgentOmni((string)message["text"], "facebook", (string)item["sender"]["id"], (string)item["recipient"]["id"], CID, "", "");
                        if (message["attachments"] != null)
                        {
                            foreach (JToken attachment in message["attachments"])
                                ChatHub.SendMsgToAgentOmni((string)attachment["payload"]["url"], "facebook", (string)item["sender"]["id"], (string)item["recipient"]["id"], CID, "Attachment", "");
                        }
                    }
                }
                if (entry["changes"] != null)
                {
                    foreach (JToken change in entry["changes"])
                    {
                        JToken value = change["value"];
                        // Only newly added feed comments are forwarded, and comments posted by the
                        // page itself are dropped by comparing the author id with the page id.
                        if ((string)change["field"] == "feed" && (string)value["item"] == "comment" && (string)value["verb"] == "add" && (string)value["from"]["id"] != PageId)
                            ChatHub.SendMsgToAgent((string)value["message"], "FB_Comment", (string)value["comment_id"], PageId, CID);
                        else if ((string)change["field"] == "leadgen")
                            fbClass.GetLeadFromFbAsync((string)value["leadgen_id"], (string)value["page_id"]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On any failure the logged Headers column holds the exception message instead of the
            // headers.
            Headers = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike; jsondata stays empty if the body was never read.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),@json_Data,@Headers)", new SqlParameter("@json_Data", jsondata), new SqlParameter("@Headers", Headers));
        }
    }

    private void GetCampaignId(string PageId)
    {

        // PageId is built into the SQL text; doubling single quotes keeps an apostrophe inside the
        // literal, and null becomes an empty id.
        CID = FunctionClassObj.ExecuteScalarString("Select CID from OMNI_Setup where FB_Page_Id = '" + (PageId ?? "").Replace("'", "''") + "'");
        if(CID == "")
        {
            // No matching page row falls back to campaign 56.
            CID = "56";
        }

       
    }

    public DateTime TimeStampToDateTime(string timestamp)
    {
        //This is UNIX datetime, use 1970 epoch.
        DateTime converted = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        return converted.AddSeconds(Convert.ToDouble(timestamp));
    }




}
