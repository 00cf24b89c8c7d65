/*
 * Sends Messenger text, attachments and typing indicators, posts and deletes comment replies,
 * reads user names and fetches lead form data through the Facebook Graph API. The page access
 * token used in each call comes from the OMNI_SETUP row for the page. Most callers refresh that
 * token through RegenerateFacebookPageToken when the row's Last_Update is more than 55 days old,
 * then re-read the row before building the request. Failures are returned or logged as prefixed
 * strings instead of being thrown. Most methods finish by writing the result to
 * FacebookWebHook_Log in a finally block, and the nested classes map the webhook and lead JSON
 * payloads.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Threading.Tasks;
using System.Linq;

public class fbClass
{
    /// <summary>
    /// Database helper shared by all instance methods for reads and writes; the static lead methods
    /// cannot reach this field, so each builds its own FunctionClass.
    /// </summary>
    FunctionClass FunctionClassObj = new FunctionClass();
    /// <summary>
    /// Paths are appended straight onto this base with no separator between them, so a configured
    /// FacebookGraphUrl must end with a slash, as the fallback does; for example, base plus
    /// "v4.0/me/messages".
    /// </summary>
    static string GraphUrl = System.Configuration.ConfigurationManager.AppSettings["FacebookGraphUrl"] ?? "https://graph.facebook.com/";
    public fbClass()
    {

    }
    /// <summary>
    /// Returns the raw response body on success. When the API answers with an error status it
    /// returns "API ERROR Message:" plus the error body, and for any other exception it returns "
    /// Error Message:" plus the exception text. A WebException that carries no response leaves the
    /// result as "".
    /// </summary>
    public string FaceBookSendMsg(string msg, string recipientId, string Page_ID)
    {
        string strResponse = "";
        string postbody = "";

        try
        {


            // The IN list matches a row keyed by either the page id or the recipient id, and the
            // query has no ORDER BY, so row 0 is whichever match the database returns first.
            // ISNULL makes a null Last_Update count as 0 days. If nothing matches, Rows[0] throws
            // and the general catch turns that into the error string.
            DataTable dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID IN('" + EscapeSql(Page_ID) + "','" + EscapeSql(recipientId) + "')");

            // Refresh threshold: a Last_Update 56 days ago gives 56 > 55 and refreshes the token,
            // while 55 days does not.
            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                // The refresh does not return the new token, so the row is re-read by the
                // FB_PAGE_ID of the row just refreshed. That leaves dt holding only that page with
                // its updated token.
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + EscapeSql(dt.Rows[0]["FB_PAGE_ID"].ToString()) + "'");
            }

            // The token travels in the query string, and the Graph version is fixed at v4.0 in the
            // path.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/me/messages?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            // Serializes to JSON such as {"recipient":{"id":"123"},"message":{"text":"hi"}}.
            // postbody is assigned before sending, so the finally block can log it even if the
            // send fails.
            postbody = JsonConvert.SerializeObject(new { recipient = new { id = recipientId }, message = new { text = msg } });
            // The body has to be written and the writer disposed before GetResponse, because
            // disposing closes the request stream and completes the upload.
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(postbody);
            }

            // HttpWebRequest throws a WebException for non-success statuses, and the catch below
            // reads the body out of that exception.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }

        }
        catch (WebException ex)
        {
            // Failures such as name resolution or timeouts carry no response; strResponse then
            // stays empty and only the request body is logged.
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Message:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Message:" + ex.Message;
        }
        finally
        {
            // Runs on both success and failure. Single quotes are stripped from both strings so
            // they cannot end the SQL literals early. The response goes into json_Data and the
            // request body into Headers.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'"+ strResponse.Replace("'","")+ "','"+ postbody .Replace("'", "")+"')");
        }
        return strResponse;
    }
    /// <summary>
    /// msg is the URL of a file on this site. The attachment type is chosen from the file
    /// extension, and the Graph API is asked to fetch the file from that URL.
    /// </summary>
    public string FaceBookSendAttachement(string msg, string recipientId, string Page_ID)
    {
        string strResponse = "";
        string postbody = "";
        string ext = "";
        string attachment_type = "file";
        try
        {
            // Backslashes become forward slashes so a Windows-style path can still parse as a URI.
            msg = msg.Replace("\\", "/");


            // msg must be an absolute URI; otherwise UriFormatException reaches the general catch
            // and nothing is sent.
            Uri myUri = new Uri(msg);

            // ext is still "" at this point, so this block always runs.
            if (ext == "")
            {
                // MapPath maps the URL's path onto this application's folder, so it needs a
                // current HTTP request context. Only the extension of the mapped file is used.
                var file = new FileInfo(HttpContext.Current.Server.MapPath(myUri.AbsolutePath));
                ext = file.Extension.ToLower();

                if (ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".jpg" || ext == ".jpe")
                {
                    attachment_type = "image";
                }
                else if (ext == ".mp4")
                {
                    attachment_type = "video";
                }
                else if (ext == ".xls" || ext == ".xlsx" || ext == ".pdf")
                { attachment_type = "file"; }

            }

            DataTable dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID IN('" + EscapeSql(Page_ID) + "','" + EscapeSql(recipientId) + "')");

            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + EscapeSql(dt.Rows[0]["FB_PAGE_ID"].ToString()) + "'");
            }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/me/messages?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());

            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            // Text is empty and the attachment payload carries only the URL, so the file must be
            // publicly reachable at msg for the recipient to receive it.
            postbody = JsonConvert.SerializeObject(new { recipient = new { id = recipientId }, message = new { text = "", attachment = new { type = attachment_type, payload = new { url = msg } } } });


            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(postbody);
            }




            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }

        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Message:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Message:" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + postbody.Replace("'", "") + "')");
        }
        return strResponse;
    }
    /// <summary>
    /// Shows the typing indicator to the recipient. It uses the same row lookup, token refresh,
    /// error strings and logging as FaceBookSendMsg.
    /// </summary>
    public string FaceBookSendTyping(string recipientId, string Page_ID)
    {
        string strResponse = "";
        string postbody = "";
        try
        {


            DataTable dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID IN('" + EscapeSql(Page_ID) + "','" + EscapeSql(recipientId) + "')");

            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM OMNI_SETUP WHERE FB_PAGE_ID='" + EscapeSql(dt.Rows[0]["FB_PAGE_ID"].ToString()) + "'");
            }


            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/me/messages?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString());


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // sender_action takes the place of a message object, so nothing is delivered as text.
            postbody = JsonConvert.SerializeObject(new { recipient = new { id = recipientId }, sender_action = "typing_on" });
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(postbody);
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }

        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Message:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Message:" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + postbody.Replace("'", "") + "')");
        }
        return strResponse;
    }
    /// <summary>
    /// Posts a reply to CommentId on the comments edge. Token lookup and refresh are delegated to
    /// GetOmniDetail, and failures are returned with "Comment" prefixes instead of "Message".
    /// </summary>
    public string FaceBookSendComment(string comment, string CommentId, string Page_ID)
    {
        string strResponse = "";
        string postbody = "";

        try
        {


            DataTable dt = GetOmniDetail(Page_ID);
            // This path has no version segment, unlike the messages calls. If GetOmniDetail finds
            // no row, Rows[0] throws and the general catch handles it.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + CommentId + "/comments?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "");


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            postbody = JsonConvert.SerializeObject(new { message = comment });
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(postbody);
            }



            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }

        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Comment:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Comment :" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + postbody.Replace("'", "") + "')");
        }
        return strResponse;
    }
    /// <summary>
    /// Deletes a comment through a GET request carrying method=delete in the query string. It
    /// returns the API body or a prefixed error string.
    /// </summary>
    public string FacebookDeleteComment(string Page_ID,string Comment_Id)
    {
        string strResponse = "";
        string apiurl = "";
        try
        {
            DataTable dt = GetOmniDetail(Page_ID);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + Comment_Id + "?method=delete&access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "");
            // The URL is kept so the finally block can log it.
            apiurl = GraphUrl + Comment_Id + "?method=delete&access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "";


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";



            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }
        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Comment:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Comment :" + ex.Message;
        }
        finally
        {
            // Splitting at '?' logs only the node URL and keeps the access token out of the log
            // table.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + apiurl.Split('?')[0].Replace("'", "") + "')");
        }
        return strResponse;

    }
    /// <summary>
    /// Requests only first_name and last_name for UserId, using the page token from GetOmniDetail,
    /// and returns the JSON body or a prefixed error string.
    /// </summary>
    public string GetFaceBookUserProfile(string Page_ID, string UserId)
    {
        string strResponse = "";
        string apiurl = "";
        try
        {
            DataTable dt = GetOmniDetail(Page_ID);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + UserId + "?fields=first_name,last_name&access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "");


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";



            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }
        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Comment:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = "API Error Comment :" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + apiurl.Replace("'", "") + "')");
        }
        return strResponse;

    }

    /// <summary>
    /// Calls the Fb_User_Id accounts edge with the current page token and finds the entry whose id
    /// equals the row's FB_PAGE_ID. It stores that entry's access_token and resets Last_Update to
    /// now. Nothing is returned, so callers must re-query the row. If no entry matches, First
    /// throws and the general catch logs it; the row then keeps its old token and date.
    /// </summary>
    public void RegenerateFacebookPageToken(DataTable dtFbDetails)
    {
        string strResponse = "";
        string apiurl = "";
        try
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "v4.0/"+ dtFbDetails.Rows[0]["Fb_User_Id"].ToString() + "/accounts?access_token="+ dtFbDetails.Rows[0]["Fb_Page_Access_Token"]);


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";


            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();
                dynamic accounts = JsonConvert.DeserializeObject(strResponse);
                // accounts.data is read as a JArray of page entries. Setting Last_Update to
                // GETDATE() brings LastUpdateDays back to 0, so the next call does not refresh
                // again.
                FunctionClassObj.ExecuteCommand("UPDATE OMNI_Setup SET Fb_Page_Access_Token='"+ ((Newtonsoft.Json.Linq.JArray)accounts.data).First(p => (string)p["id"] == dtFbDetails.Rows[0]["FB_PAGE_ID"].ToString())["access_token"] + "',Last_Update=GETDATE() WHERE FB_PAGE_ID='"+ EscapeSql(dtFbDetails.Rows[0]["FB_PAGE_ID"].ToString()) + "'");
                // Replaces the response body, which contains tokens, with a short status before
                // the finally block logs it.
                strResponse = "Page access token updated";
            }
        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Comment:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = "API Error Comment :" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + apiurl.Replace("'", "") + "')");
        }
    }

    /// <summary>
    /// Follows the same POST pattern as FaceBookSendMsg, but without a setup-table lookup and
    /// without returning a value. The outcome is visible only in FacebookWebHook_Log.
    /// </summary>
    public void CallFBFunction(string msg, string recipient)
    {
        string strResponse = "";
        string postbody = "";
        try
        {


            var httpWebRequest = (HttpWebRequest)WebRequest.Create(GraphUrl + "YOUR_PAGE_ID/messages?access_token=YOUR_PAGE_ACCESS_TOKEN");

            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";


            postbody = JsonConvert.SerializeObject(new { recipient = new { id = recipient }, message = new { text = msg } });
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(postbody);
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

            }

        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = "Error :" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + postbody.Replace("'", "") + "')");
        }
    }
    /// <summary>
    /// Downloads APIString into ~/UploadFiles/{senderid}/{file name} and returns a URL to the saved
    /// copy on this site. Any failure inside the try returns APIString unchanged.
    /// </summary>
    public string SaveFileFromFB(string APIString, string senderid)
    {
        // This parse sits outside the try, so an invalid URL throws to the caller instead of
        // falling back to APIString.
        Uri myUri = new Uri(APIString);
        // The file name comes from the URL path alone, without the query; for example,
        // ".../abc.jpg?x=1" gives "abc.jpg".
        var file = new FileInfo(myUri.AbsolutePath);


        String strReturn = string.Empty;
        try
        {
            HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(APIString);
            HttpWebResponse httpWResp;

            httpWResp = (HttpWebResponse)httpWReq.GetResponse();

            // The whole download is held in memory before being written to disk.
            System.IO.MemoryStream memStrm = new System.IO.MemoryStream();
            using (httpWResp)
                httpWResp.GetResponseStream().CopyTo(memStrm);

            // The root is normalized to end with exactly one separator, so the StartsWith check
            // below compares a complete folder prefix.
            string uploadRoot = Path.GetFullPath(HttpContext.Current.Server.MapPath("~/UploadFiles/")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(Path.Combine(uploadRoot, senderid, file.Name));
            // A senderid or file name that resolves outside the root, for example one containing
            // "..", throws here. The catch then returns the original URL and writes nothing.
            if (!targetPath.StartsWith(uploadRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Target path is outside the upload folder.");
            }

            // Creates the sender's folder if needed; WriteAllBytes overwrites an existing file of
            // the same name.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.WriteAllBytes(targetPath, memStrm.ToArray());


            strReturn = HttpContext.Current.Request.Url.ToString().Split(new char[] { '?' })[0].Replace("/facebookwebhook.aspx", "")
       + "/UploadFiles/" + senderid + "/" + file.Name + "";




        }
        catch (Exception)
        {
            strReturn = APIString;
        }
        return strReturn;
    }
    /// <summary>
    /// Returns the setup row for Page_Id, refreshing the token first when it is more than 55 days
    /// old. With no matching row it returns an empty table and skips the refresh, so callers
    /// indexing Rows[0] must handle that.
    /// </summary>
    public DataTable GetOmniDetail(string Page_Id)
    {
        DataTable dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM Omni_SETUP WHERE Fb_Page_Id='" + EscapeSql(Page_Id) + "'");
        if(dt.Rows.Count > 0)
        {
            if (Convert.ToInt32(dt.Rows[0]["LastUpdateDays"]) > 55)
            {
                RegenerateFacebookPageToken(dt);
                // Re-reads the same page so the returned table carries the token and Last_Update
                // just written.
                dt = FunctionClassObj.GetData("SELECT *,ISNULL(DATEDIFF(DD,Last_Update,GETDATE()),0) LastUpdateDays FROM Omni_SETUP WHERE Fb_Page_Id='" + EscapeSql(Page_Id) + "'");
            }
        }
       

        return dt;
    }
    /// <summary>
    /// Fetches a lead by LeadgenId on a thread-pool task and inserts it as one FaceBook_LEAD row.
    /// Failures are only logged, and the returned Task completes normally either way.
    /// </summary>
    public static Task GetLeadFromFB(string LeadgenId, string Page_ID)
    {
       return Task.Run(() =>
            {
                string strResponse = "";
                string apiurl = "";
                FunctionClass FunctionClassObj = new FunctionClass();
                try
                {
                    // Unlike the other lookups, this query has no LastUpdateDays and no refresh,
                    // so it uses the stored token as is.
                    DataTable dt = FunctionClassObj.GetData("SELECT * FROM OMNI_SETUP WHERE FB_PAGE_ID='" + EscapeSql(Page_ID) + "'");
                    apiurl = GraphUrl + "v4.0/" + LeadgenId + "/?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "";
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(apiurl);


                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "GET";




                    var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        strResponse = streamReader.ReadToEnd();

                        RootObjectFBLead fbLead = JsonConvert.DeserializeObject<RootObjectFBLead>(strResponse);
                        string insertValues = "";
                        string insertQuery = "INSERT INTO FaceBook_LEAD(PID,CID,CREATED_TIME,Id,PAGE_ID";

                        // PID and CID are written without quotes, as numeric literals.
                        // created_time is written as text such as '2020-01-31 14:05:00', followed
                        // by the lead id and the page id.
                        insertValues = insertValues+ dt.Rows[0]["PID"].ToString() + "," + dt.Rows[0]["CID"].ToString() + ",'" + fbLead.created_time.ToString("yyyy-MM-dd HH:mm:ss") + "','" + EscapeSql(fbLead.id) + "','"+ EscapeSql(Page_ID) + "'";
                        // Each form field becomes one extra column, with ']' doubled so the name
                        // stays inside the brackets. Its values are joined by commas into one N''
                        // literal with quotes removed. Example: field full_name with ["Ann"] adds
                        // ",[full_name]" and ",N'Ann'".
                        for (int i = 0; fbLead.field_data.Count > i; i++)
                        {
                            insertQuery = insertQuery + ",[" + fbLead.field_data[i].name.Replace("]", "]]") + "]";
                            // Called for every field before the insert runs, passing the table,
                            // the raw field name and NVARCHAR(500).
                            FunctionClassObj.AddColumn("FaceBook_LEAD", fbLead.field_data[i].name, "NVARCHAR(500)");
                            insertValues = insertValues + ",N'" + String.Join(",", fbLead.field_data[i].values).Replace("'","") + "'";
                        }
                        // A lead with no field data is not inserted; a null field_data list throws
                        // in the loop above and is logged through the general catch.
                        if (fbLead.field_data.Count > 0)
                        {
                            insertQuery = insertQuery + ") VALUES(" + insertValues + ")";
                            FunctionClassObj.ExecuteCommand(insertQuery);
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Response != null)
                    {
                        using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                        {

                            using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                            {
                                string error = reader.ReadToEnd();
                                strResponse = "API ERROR Message:" + error;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResponse = " Error Message:" + ex.Message;
                }
                finally
                {
                    // Only the part before '?' is logged, so the token is never written to the
                    // log.
                    FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + apiurl.Split('?')[0].Replace("'", "") + "')");
                }
            });
    }

    /// <summary>
    /// Makes the same lead request as GetLeadFromFB but returns the parsed lead instead of storing
    /// it. On any failure it returns the empty RootObjectFBLead created below, with null id and
    /// field_data.
    /// </summary>
    public static RootObjectFBLead GetLeadFromFacebook(string LeadgenId, string Page_ID)
    {
        string strResponse = "";
        string apiurl = "";
        FunctionClass FunctionClassObj = new FunctionClass();
        RootObjectFBLead fbLead = new RootObjectFBLead();
        try
        {
            DataTable dt = FunctionClassObj.GetData("SELECT * FROM OMNI_SETUP WHERE FB_PAGE_ID='" + EscapeSql(Page_ID) + "'");
            apiurl = GraphUrl + "v4.0/" + LeadgenId + "/?access_token=" + dt.Rows[0]["Fb_Page_Access_Token"].ToString() + "";
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(apiurl);


            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";




            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();

                fbLead = JsonConvert.DeserializeObject<RootObjectFBLead>(strResponse);
               
            }
        }
        catch (WebException ex)
        {
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {

                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        string error = reader.ReadToEnd();
                        strResponse = "API ERROR Message:" + error;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            strResponse = " Error Message:" + ex.Message;
        }
        finally
        {
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResponse.Replace("'", "") + "','" + apiurl.Split('?')[0].Replace("'", "") + "')");
        }
        return fbLead;
    }

    /// <summary>
    /// async void cannot be awaited by callers, so this is fire-and-forget. Errors inside
    /// GetLeadFromFB are already caught and logged within its task.
    /// </summary>
    public static async void GetLeadFromFbAsync(string LeadgenId, string Page_ID)
    {
        await GetLeadFromFB(LeadgenId, Page_ID);
    }

    /// <summary>
    /// Doubles single quotes for use inside '...' SQL literals, so O'Neil becomes O''Neil; null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeSql(string value)
    {
        return value == null ? "" : value.Replace("'", "''");
    }

    /// <summary>
    /// Sender of a like change; these classes map JSON keys by name, so property names must match
    /// the payload keys.
    /// </summary>
    public class FbLikeFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class FbLikeValue
    {
        public FbLikeFrom from { get; set; }
        public string parent_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string item { get; set; }
        public int created_time { get; set; }
    }

    public class FbLikeChange
    {
        public string field { get; set; }
        public FbLikeValue value { get; set; }
    }

    public class FbLikeEntry
    {
        public List<FbLikeChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    public class FbLikeRootObject
    {
        public List<FbLikeEntry> entry { get; set; }
        public string @object { get; set; }
    }

    public class FbCommentFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class FbCommentPost
    {
        public string type { get; set; }
        /// <summary>
        /// Deserialized by Json.NET into DateTime, unlike the int created_time fields in the change
        /// values.
        /// </summary>
        public DateTime updated_time { get; set; }
        public string promotion_status { get; set; }
        public string permalink_url { get; set; }
        public string id { get; set; }
        public string status_type { get; set; }
        public bool is_published { get; set; }
    }

    /// <summary>
    /// Comment change value; message holds the comment text and comment_id identifies the comment,
    /// as used by FaceBookSendComment and FacebookDeleteComment.
    /// </summary>
    public class FbCommentValue
    {
        public FbCommentFrom from { get; set; }
        public string item { get; set; }
        public string comment_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string parent_id { get; set; }
        public int created_time { get; set; }
        public FbCommentPost post { get; set; }
        public string message { get; set; }
    }

    public class FbCommentChange
    {
        public string field { get; set; }
        public FbCommentValue value { get; set; }
    }

    public class FbCommentEntry
    {
        public List<FbCommentChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    /// <summary>
    /// Root of a comment webhook payload, with the same entry, changes and value nesting as the
    /// like classes.
    /// </summary>
    public class FbCommentRootObject
    {
        public List<FbCommentEntry> entry { get; set; }
        public string @object { get; set; }
    }

    public class FbReactFrom
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Like FbLikeValue with reaction_type added.
    /// </summary>
    public class FbReactValue
    {
        public string reaction_type { get; set; }
        public FbReactFrom from { get; set; }
        public string parent_id { get; set; }
        public string post_id { get; set; }
        public string verb { get; set; }
        public string item { get; set; }
        public int created_time { get; set; }
    }
    public class FbReactChange
    {
        public string field { get; set; }
        public FbReactValue value { get; set; }
    }

    public class FbReactEntry
    {
        public List<FbReactChange> changes { get; set; }
        public string id { get; set; }
        public int time { get; set; }
    }

    /// <summary>
    /// Root of a reaction webhook payload.
    /// </summary>
    public class FbReactRootObject
    {
        public List<FbReactEntry> entry { get; set; }
        public string @object { get; set; }
    }

    public class FBMessageSender
    {
        public string id { get; set; }
    }

    public class FBMessageRecipient
    {
        public string id { get; set; }
    }

    public class FBMessage
    {
        public string mid { get; set; }
        public int seq { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// One Messenger event: sender and recipient ids plus the message. timestamp is a long, while
    /// FBMessage.seq is an int.
    /// </summary>
    public class FBMessaging
    {
        public FBMessageSender sender { get; set; }
        public FBMessageRecipient recipient { get; set; }
        public long timestamp { get; set; }
        public FBMessage message { get; set; }
    }

    public class FBMessageEntry
    {
        public string id { get; set; }
        public long time { get; set; }
        public List<FBMessaging> messaging { get; set; }
    }

    /// <summary>
    /// Root of a Messenger webhook payload, holding entries that each carry a messaging list.
    /// </summary>
    public class FBMessageRootObject
    {
        public string @object { get; set; }
        public List<FBMessageEntry> entry { get; set; }
    }


    /// <summary>
    /// One lead form answer; GetLeadFromFB turns name into a column and joins values with commas.
    /// </summary>
    public class FieldData
    {
        public string name { get; set; }
        public List<string> values { get; set; }
    }

    /// <summary>
    /// Lead payload read by GetLeadFromFB and GetLeadFromFacebook; field_data supplies the dynamic
    /// columns.
    /// </summary>
    public class RootObjectFBLead
    {
        public DateTime created_time { get; set; }
        public string id { get; set; }
        public List<FieldData> field_data { get; set; }
    }
    /// <summary>
    /// Token response shape, with expires_in kept as a string rather than a number.
    /// </summary>
    public class FB_Access_Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
    }
}
