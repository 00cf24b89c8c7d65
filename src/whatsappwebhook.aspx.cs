/*
 * Receives a webhook request, logs its headers and payload, and forwards the message to agents
 * through ChatHub.SendMsgToAgentOmni with the fixed CID. For document, image or video media, it
 * decodes base64 data into a file in a per-sender folder and sends that file's URL. For any other
 * media type, it sends the text after DecodeUtf. The finally block always writes a row to
 * FacebookWebHook_Log, with either the headers or the exception message.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Specialized;

public partial class whatsappwebhook : System.Web.UI.Page
{
    FunctionClass FunctionClassObj = new FunctionClass();
    string CID = "56";

    protected void Page_Load(object sender, EventArgs e)
    {
        String jsondata = "";
        String Headers = "";
        try
        {

            // Headers are joined as "key:value##" pairs for the log row.
            foreach (string key in System.Web.HttpContext.Current.Request.Headers.AllKeys)
            {
                Headers += key + ":" + System.Web.HttpContext.Current.Request.Headers[key] + "##";
            }
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.InputStream))
            {
                jsondata = stream.ReadToEnd();
            }

            // The query string is appended so the log holds the URL parameters too, and the same
            // combined string is parsed below for media_data.
            jsondata = jsondata + System.Web.HttpContext.Current.Request.QueryString;
            // A request missing media_type, from or to is only logged.
            if (Request.Form["media_type"] != null && Request.Form["from"] != null && Request.Form["to"] != null)
            {
                if (Request.Form["media_type"] == "document" || Request.Form["media_type"] == "image" || Request.Form["media_type"] == "video")
                {
                    System.Collections.Specialized.NameValueCollection collection = System.Web.HttpUtility.ParseQueryString(jsondata);
                    // The sender becomes a folder name, so it must pass IsPlainName.
                    if (!IsPlainName(Request.Form["from"]))
                    {
                        throw new ArgumentException("Invalid sender.");
                    }
                    string path = "UploadFiles\\" + Request.Form["from"];
                    if (!Directory.Exists(MapPath(path)))
                    {
                        Directory.CreateDirectory(System.Web.HttpContext.Current.Server.MapPath(path));
                    }
                    string contentType = System.Web.HttpUtility.UrlDecode(Request.Form["content_type"]);
                    // Takes the part after the slash, so "image/png" gives "png". With no slash,
                    // IndexOf returns -1 and the whole string is kept.
                    string subtype = contentType.Substring(contentType.IndexOf("/") + 1);
                    // Refuses subtypes that are not plain names or whose extension has a build
                    // provider in the compilation section.
                    if (!IsPlainName(subtype) || ((System.Web.Configuration.CompilationSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/compilation")).BuildProviders["." + subtype.ToLower()] != null)
                    {
                        throw new ArgumentException("Invalid content type.");
                    }
                    // The millisecond timestamp keeps file names distinct within a sender folder.
                    string filePath = path + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "Whatsapp." + subtype;
                    File.WriteAllBytes(Server.MapPath(filePath), Convert.FromBase64String(collection["media_data"]));
                    // The file URL is the request URL without the page name, plus filePath with
                    // forward slashes.
                    ChatHub.SendMsgToAgentOmni(System.Web.HttpContext.Current.Request.Url.ToString().Replace("/whatsappwebhook.aspx", "") + "/" + filePath.Replace("\\", "/"), "whatsapp", Request.Form["from"], Request.Form["to"], CID, "", "");
                    // Each media message overwrites this file with the latest raw payload.
                    File.WriteAllText(Server.MapPath(path + "\\txtcontent.txt"), jsondata);
                }
                else
                {
                    ChatHub.SendMsgToAgentOmni(DecodeUtf(Request.Form["text"]), "whatsapp", Request.Form["from"], Request.Form["to"], CID, "", "");
                }
            }
        }
        catch (Exception ex)
        {
            // On failure, the log's header column holds the exception message instead.
            Headers = ex.Message;

        }
        finally
        {
            // Single quotes are doubled in the data and removed from the headers before insertion.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + jsondata.Replace("'", "''") + "','" + Headers.Replace("'", "") + "')");
        }
    }

    /// <summary>
    /// A name like ".." fails, because trimming the dots leaves nothing.
    /// </summary>
    private static bool IsPlainName(string name)
    {
        return !string.IsNullOrEmpty(name)
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name.Trim('.').Length > 0;
    }

    /// <summary>
    /// Each char becomes one byte (Convert.ToByte throws above 255), and the bytes are decoded as
    /// UTF-8, so "Ã©" (0xC3, 0xA9) becomes "é".
    /// </summary>
    public string DecodeUtf(string txt)
    {
        char[] myChar = txt.ToArray();
        byte[] myByte = new byte[myChar.Length];
        for (int i = 0; i < myChar.Length; i++)
        {
            myByte[i] = Convert.ToByte(myChar[i]);
        }        
        return System.Text.Encoding.UTF8.GetString(myByte);
    }
    /// <summary>
    /// Does the same char-to-byte conversion but returns the bytes undecoded.
    /// </summary>
    public byte[] DecodeUtfByte(string txt)
    {
        char[] myChar = txt.ToArray();
        byte[] myByte = new byte[myChar.Length];
        for (int i = 0; i < myChar.Length; i++)
        {
           
            myByte[i]= Convert.ToByte(myChar[i]);
        }       
        return myByte;
    }
}
