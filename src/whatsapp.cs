/*
 * Sends outbound messages through an HTTP messaging gateway in five request shapes: a text reply,
 * a template, a template with a document link, a file embedded as base64, and an XML form post
 * that carries a document link. Each public static method looks up the gateway user id and
 * password in Omni_Setup by the sender number. It then builds the body by string concatenation,
 * posts it, and returns either the gateway's response text or the message of any exception it
 * caught. CreateUnixTimestamp fills the timestamp field of the four JSON bodies. Only the reply
 * path writes a log row, with the password masked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using Chilkat;

public class whatsapp
{
    /// <summary>
    /// Static, so it is read once when the type is first used. Every method appends a servlet name
    /// to it: psms.JsonEservice for JSON bodies, psms.Eservice2 for the XML form post. The literal
    /// is used only when the app setting is absent.
    /// </summary>
    static string ValueFirstUrl = System.Configuration.ConfigurationManager.AppSettings["ValueFirstUrl"] ?? "https://api.myvaluefirst.com/psms/servlet/";
    public whatsapp()
    {

    }


    //Start: Reply Message to Customer

    public static string ReplyMessageOnWhatsApp(string msg, string ToNumber, string FromNumber, string id)
    {
        FunctionClass f = new FunctionClass();
        // Credentials are keyed by the sender number, with single quotes doubled. If no row
        // matches, dt1.Rows[0] throws inside the try below, and that exception's message becomes
        // the returned result.
        System.Data.DataTable dt1 = f.GetData("SELECT WhatsApp_User_Id, WhatsApp_Pwd FROM Omni_Setup WHERE WhatsAppNo='" + (FromNumber ?? "").Replace("'", "''") + "'");
        string strResult = "";
        string postData = "";
        try
        {
            // This is a process-wide setting. It is reassigned on every call and applies to every
            // later request the process makes, not just this one.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Ssl3;

            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ValueFirstUrl + "psms.JsonEservice"));

            // ******************************************* POST Method *********************************************
            request.Method = "POST";
            request.ContentType = "application/json";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {

                // Only the message text is JSON-escaped; the other values are inserted as they
                // are. The id fills both @ID and @SEQ.
                string json = "{\"@VER\": \"1.2\",\"USER\": {\"@USERNAME\": \"" + dt1.Rows[0]["WhatsApp_User_Id"].ToString() + "\",\"@PASSWORD\": \"" + dt1.Rows[0]["WhatsApp_Pwd"].ToString() + "\",\"@UNIXTIMESTAMP\": \"" + CreateUnixTimestamp() + "\"},\"SMS\": [{\"@UDH\": \"0\",\"@CODING\": \"1\",\"@TEXT\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(msg) + "\",\"@PROPERTY\": \"0\",\"@ID\": \"" + id + "\",\"ADDRESS\": [{\"@FROM\": \"" + FromNumber + "\",\"@TO\": \"" + ToNumber + "\",\"@SEQ\": \"" + id + "\",\"@TAG\": \"some clientside random data\"}]}]}";


                // postData is kept outside the using block so the log step after the try can
                // record the body. It stays "" when the failure happens before the body is built.
                postData = json;
                streamWriter.Write(postData);
                streamWriter.Flush();
                streamWriter.Close();
            }
            // HttpWebRequest throws a WebException for error status codes, so in that case the
            // catch returns the exception message rather than the gateway's error body.
            WebResponse response = request.GetResponse();
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamReader.ReadToEnd();
                response.Close();
            }

        }
        catch (Exception ex)
        {
            // Callers receive a string either way, so a failure can only be told apart from a
            // gateway reply by its content.
            strResult = ex.Message;
        }
        string logData = postData;
        // Every occurrence of the password in the body becomes ****. This is skipped for an empty
        // password because String.Replace throws an ArgumentException when oldValue is empty.
        if (dt1 != null && dt1.Rows.Count > 0 && dt1.Rows[0]["WhatsApp_Pwd"].ToString() != "")
        {
            logData = logData.Replace(dt1.Rows[0]["WhatsApp_Pwd"].ToString(), "****");
        }
        // Runs after both success and failure. The response or error text goes to json_Data and
        // the masked request goes to Headers, with single quotes doubled in each.
        f.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),N'" + strResult.Replace("'", "''") + "','" + logData.Replace("'", "''") + "')");
        return strResult;


    }


    //End: Reply Message to Customer


    //Start: Send Broadcast Statis Message

    public static string SendTemplateMessage(string Template, string ToNumber, string FromNumber, string id)
    {
        FunctionClass f = new FunctionClass();
        System.Data.DataTable dt1 = f.GetData("SELECT WhatsApp_User_Id, WhatsApp_Pwd FROM Omni_Setup WHERE WhatsAppNo='" + (FromNumber ?? "").Replace("'", "''") + "'");
        string strResult = "";
        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Ssl3;

            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ValueFirstUrl + "psms.JsonEservice"));

            // ******************************************* POST Method *********************************************
            request.Method = "POST";
            request.ContentType = "application/json";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {

                // For templates, @TEXT is empty and the escaped template goes in @TEMPLATEINFO.
                // @ID is fixed at 1, so the caller's id appears only as @SEQ. This method writes
                // no log row.
                string json = "{\"@VER\": \"1.2\",\"USER\": {\"@USERNAME\": \"" + dt1.Rows[0]["WhatsApp_User_Id"].ToString() + "\",\"@PASSWORD\": \"" + dt1.Rows[0]["WhatsApp_Pwd"].ToString() + "\",\"@UNIXTIMESTAMP\": \"" + CreateUnixTimestamp() + "\"},\"SMS\": [{\"@UDH\": \"0\",\"@CODING\": \"1\",\"@TEXT\": \"\",\"@TEMPLATEINFO\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(Template) + "\",\"@PROPERTY\": \"0\",\"@ID\": \"1\",\"ADDRESS\": [{\"@FROM\": \"" + FromNumber + "\",\"@TO\": \"" + ToNumber + "\",\"@SEQ\": \"" + id + "\",\"@TAG\": \"some clientside random data\"}]}]}";

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }
            WebResponse response = request.GetResponse();
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamReader.ReadToEnd();
                response.Close();
            }

        }
        catch (Exception ex)
        {
            strResult = ex.Message;
        }
        return strResult;

    }

    public static string SendTemplateMessageWithAttachment(string Template, string AttachmentUrl, string AttachmentName, string UniqueId, string ToNumber, string FromNumber)
    {
        FunctionClass f = new FunctionClass();
        System.Data.DataTable dt1 = f.GetData("SELECT WhatsApp_User_Id, WhatsApp_Pwd FROM Omni_Setup WHERE WhatsAppNo='" + (FromNumber ?? "").Replace("'", "''") + "'");
        string strResult = "";
        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Ssl3;

            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ValueFirstUrl + "psms.JsonEservice"));

            // ******************************************* POST Method *********************************************
            request.Method = "POST";
            request.ContentType = "application/json";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {

                // @MSGTYPE 3 with @MEDIADATA passes the attachment by URL rather than by content.
                // @TYPE joins "document~" and the name, for example "document~invoice.pdf".
                string json = "{\"@VER\": \"1.2\",\"USER\": {\"@USERNAME\": \"" + dt1.Rows[0]["WhatsApp_User_Id"].ToString() + "\",\"@PASSWORD\": \"" + dt1.Rows[0]["WhatsApp_Pwd"].ToString() + "\",\"@UNIXTIMESTAMP\": \"" + CreateUnixTimestamp() + "\"},\"SMS\": [{\"@UDH\": \"0\",\"@CODING\": \"1\",\"@TEXT\": \"\",\"@TEMPLATEINFO\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(Template) + "\",\"@MSGTYPE\":\"3\",\"@MEDIADATA\":\"" + AttachmentUrl + "\",\"@TYPE\":\"document~" + AttachmentName + "\",\"@PROPERTY\": \"0\",\"@ID\": \"1\",\"ADDRESS\": [{\"@FROM\": \"" + FromNumber + "\",\"@TO\": \"" + ToNumber + "\",\"@SEQ\": \"" + UniqueId + "\",\"@TAG\": \"some clientside random data\"}]}]}";

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }
            WebResponse response = request.GetResponse();
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamReader.ReadToEnd();
                response.Close();
            }

        }
        catch (Exception ex)
        {
            strResult = ex.Message;
        }
        return strResult;

    }

    //End: Send Broadcast Statis Message

    //Start: Send Message with attachement

    public static string SendMessageWithAttachment(string Message, string AttachmentUrl, string AttachmentType, string ToNumber, string FromNumber, string id)
    {

        // Backslashes become forward slashes so Windows-style paths parse as a Uri. This line and
        // the file handling below sit outside the try, so a bad URL or a missing file throws to
        // the caller instead of being returned as text.
        AttachmentUrl = AttachmentUrl.Replace(@"\", "/");
        Uri uri = new Uri(AttachmentUrl);
        FunctionClass f = new FunctionClass();
        System.Data.DataTable dt1 = f.GetData("SELECT WhatsApp_User_Id, WhatsApp_Pwd FROM Omni_Setup WHERE WhatsAppNo='" + (FromNumber ?? "").Replace("'", "''") + "'");
        string strResult = "";

        // Only the path part of the URL is used, mapped into the web application's folder, so the
        // host is ignored and the file must exist locally. The whole file is loaded into memory,
        // and base64 grows it by a third: 3 MB of bytes becomes 4 MB of text.
        string base64FileData = System.Convert.ToBase64String(File.ReadAllBytes(System.Web.HttpContext.Current.Server.MapPath(uri.AbsolutePath)));
        string AttachmentType_Main = "";

        // Type inference runs only for an empty type. When the caller passes a type,
        // AttachmentType_Main stays "", so @TYPE is sent as "" and @CONTENTTYPE as "/" plus the
        // type, for example "/png".
        if (AttachmentType == "")
        {
            FileInfo info = new FileInfo(System.Web.HttpContext.Current.Server.MapPath(uri.AbsolutePath));
            AttachmentType = info.Extension.ToLower();
            // The extension is lowercased first, so ".JPG" becomes ".jpg" and is sent as
            // image/jpeg. So are ".jpe" and ".jpeg", while ".png" and ".gif" keep their own names,
            // for example image/png.
            if (AttachmentType == ".jpeg" || AttachmentType == ".png" || AttachmentType == ".gif" || AttachmentType == ".jpg" || AttachmentType == ".jpe")
            {
                if (AttachmentType == ".png" || AttachmentType == ".gif")
                {
                    AttachmentType = AttachmentType.Replace(".", "");
                }
                else
                {
                    AttachmentType = "jpeg";
                }
                AttachmentType_Main = "image";
            }
            else if (AttachmentType == ".mp4")
            {
                AttachmentType_Main = "video";
                AttachmentType = AttachmentType.Replace(".", "");
            }
            else if (AttachmentType == ".xls" || AttachmentType == ".xlsx" || AttachmentType == ".pdf")
            {
                if (Message == "")
                {
                    // With no caption given, the file name minus its extension becomes the
                    // caption, so "report.pdf" gives "report". Replace removes every occurrence of
                    // the extension, not only the last one.
                    Message = info.Name.Replace(AttachmentType, "");
                }
                AttachmentType_Main = "application";
                if (AttachmentType == ".xls")
                {
                    AttachmentType = "vnd.ms-excel";
                }
                else if (AttachmentType == ".xlsx")
                {
                    // Spreadsheets map to their MIME subtypes under "application", so ".xlsx" is
                    // sent as application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.
                    // ".pdf" becomes application/pdf.
                    AttachmentType = "vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                }
                else
                {
                    AttachmentType = AttachmentType.Replace(".", "");
                }
            }
            else
            {
                AttachmentType_Main = "application";
                // Any other extension takes the subtype from the framework's MIME mapping while
                // the main type stays "application". An unknown extension maps to
                // application/octet-stream, so "octet-stream" is sent.
                AttachmentType = System.Web.MimeMapping.GetMimeMapping(info.Name).Split('/')[1];
            }
        }

        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Ssl3;

            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ValueFirstUrl + "psms.JsonEservice"));

            // ******************************************* POST Method *********************************************
            request.Method = "POST";
            request.ContentType = "application/json";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {

                // The base64 file content travels in @TEXT and the escaped message in @CAPTION. An
                // "application" main type is sent as @TYPE "document", while image and video are
                // sent as they are.
                string json = "{\"@VER\": \"1.2\",\"USER\": {\"@USERNAME\": \"" + dt1.Rows[0]["WhatsApp_User_Id"].ToString() + "\",\"@PASSWORD\": \"" + dt1.Rows[0]["WhatsApp_Pwd"].ToString() + "\",\"@UNIXTIMESTAMP\": \"" + CreateUnixTimestamp() + "\"},\"SMS\": [{\"@UDH\": \"0\",\"@CODING\": \"1\",\"@TEXT\": \"" + base64FileData + "\",\"@TYPE\":\"" + (AttachmentType_Main == "application" ? "document" : AttachmentType_Main) + "\",\"@CAPTION\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(Message) + "\",\"@CONTENTTYPE\":\"" + AttachmentType_Main + "/" + AttachmentType + "\",\"@PROPERTY\": \"0\",\"@ID\": \"" + id + "\",\"ADDRESS\": [{\"@FROM\": \"" + FromNumber + "\",\"@TO\": \"" + ToNumber + "\",\"@SEQ\": \"" + id + "\",\"@TAG\": \"some clientside random data\"}]}]}";

                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }
            WebResponse response = request.GetResponse();
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamReader.ReadToEnd();
                response.Close();
            }

        }
        catch (Exception ex)
        {
            strResult = ex.Message;
        }

        return strResult;

    }

    //End: Send Message with attachement


    public static string SendMessageWithAttachmentXML(string Message, string AttachmentUrl, string AttachmentName, string ToNumber, string FromNumber)
    {
        FunctionClass f = new FunctionClass();
        System.Data.DataTable dt1 = f.GetData("SELECT WhatsApp_User_Id, WhatsApp_Pwd FROM Omni_Setup WHERE WhatsAppNo='" + (FromNumber ?? "").Replace("'", "''") + "'");
        string strResult = "";

        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Ssl3;

            // The XML variant posts a form rather than JSON and carries no timestamp.
            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ValueFirstUrl + "psms.Eservice2"));

            // ******************************************* POST Method *********************************************
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                // Message and URL are escaped for XML attributes. ID and SEQ are both fixed at 1,
                // so unlike the JSON methods this one takes no caller id.
                string xml = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><!DOCTYPE MESSAGE SYSTEM \"http://127.0.0.1:8181/psms/dtd/messagev12.dtd\"><MESSAGE VER = \"1.2\" ><USER USERNAME = \"" + dt1.Rows[0]["WhatsApp_User_Id"].ToString() + "\" PASSWORD = \"" + dt1.Rows[0]["WhatsApp_Pwd"].ToString() + "\" /><SMS UDH = \"0\" CODING = \"1\" TEXT = \"" + System.Security.SecurityElement.Escape(Message) + "\" MEDIADATA = \"" + System.Security.SecurityElement.Escape(AttachmentUrl) + "\" MSGTYPE = \"3\" TYPE = \"document\" PROPERTY = \"0\" ID = \"1\" EMAILTEXT = \"\" ATTACHMENT = \"\" ><ADDRESS FROM = \"" + FromNumber + "\" TO = \"" + ToNumber + "\" EMAIL = \"\" SEQ = \"1\" TAG = \"some client side random data\" /></SMS> </MESSAGE>";

                // The whole XML document is URL-encoded into the single form field "data",
                // followed by action=send.
                streamWriter.Write("data=" + System.Web.HttpUtility.UrlEncode(xml) + "&action=send");
                streamWriter.Flush();
                streamWriter.Close();
            }
            WebResponse response = request.GetResponse();
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                strResult = streamReader.ReadToEnd();
                response.Close();
            }

        }
        catch (Exception ex)
        {
            strResult = ex.Message;
        }
        return strResult;

    }


    private static string CreateUnixTimestamp()
    {
        // Gives whole seconds since the Unix epoch in UTC. Convert.ToInt64 rounds the fractional
        // seconds to the nearest whole number, with ties going to the even value, instead of
        // truncating: 90.6 gives 91 and 90.5 gives 90.
        return Convert.ToInt64((DateTime.UtcNow - new DateTime
         (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
    }



}

public enum Method { POST, GET, PUT, DELETE };
