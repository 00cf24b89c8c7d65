/*
 * Sends direct messages and typing indicators through the Twitter API for one account, whose OAuth
 * keys come from the OMNI_Setup row matching the given Twitter_Id. Both public calls build a
 * request body and pass it to PostToTwitter, which signs the request with an OAuth 1.0a header
 * from OAuthHeader, posts it, and returns the response body or an error string. Every call,
 * whether it succeeds or fails, writes the response and the posted body to FacebookWebHook_Log.
 * Form fields passed to the signer must match the form body for the signature to verify, whereas a
 * JSON body is left out of the signature.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;

public class twitter
{
    FunctionClass FunctionClassObj = new FunctionClass();
    DataTable dtTwitter = new DataTable();
    string ApiUrl = System.Configuration.ConfigurationManager.AppSettings["TwitterApiUrl"] ?? "https://api.twitter.com/";

    public twitter(string Twitter_Id)
    {
        // A null id becomes "" because a SqlParameter whose value is null is sent as not supplied.
        // If no row matches, the table is empty, and the later Rows[0] throws inside
        // PostToTwitter, which returns that error as text.
        dtTwitter = FunctionClassObj.GetData("SELECT * FROM OMNI_Setup WHERE Twitter_Id=@Twitter_Id", new SqlParameter("@Twitter_Id", Twitter_Id ?? ""));
    }

    public string ReplyAsADirectMessage(string msg, string recipientId)
    {
        // The @ lets the C# keyword event be used as a property name; the serializer writes it as
        // "event", giving {"event":{"type":"message_create",...}}.
        string postbody = JsonConvert.SerializeObject(new { @event = new { type = "message_create", message_create = new { target = new { recipient_id = recipientId }, message_data = new { text = msg } } } });
        // No form fields are passed because a JSON body does not enter the OAuth signature base
        // string.
        return PostToTwitter("1.1/direct_messages/events/new.json", postbody, "application/json", new SortedDictionary<string, string>());
    }

    public string DirectMessageTypingIndiator(string recipientId)
    {
        SortedDictionary<string, string> FormData = new SortedDictionary<string, string>();
        FormData.Add("recipient_id", recipientId);
        // The dictionary holds the raw id, and the body holds it escaped once; OAuthHeader escapes
        // the raw value the same way, so the signed parameter matches what is sent.
        return PostToTwitter("1.1/direct_messages/indicate_typing.json", "recipient_id=" + Uri.EscapeDataString(recipientId), "application/x-www-form-urlencoded", FormData);
    }

    private string PostToTwitter(string ApiPath, string postbody, string ContentType, SortedDictionary<string, string> FormData)
    {
        string strResponse = "";
        try
        {
            string Url = ApiUrl + ApiPath;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
            httpWebRequest.ContentType = ContentType;
            httpWebRequest.Method = "POST";
            // The header is computed for this exact URL and for a fresh nonce and timestamp, so it
            // is built per request and cannot be reused.
            httpWebRequest.Headers.Add("Authorization", OAuthHeader(Url, FormData));
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(postbody);
            }
            // GetResponse throws a WebException for a non-success status; the catch below reads
            // that error body instead.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                strResponse = streamReader.ReadToEnd();
            }
        }
        catch (WebException ex)
        {
            // Response is null when no HTTP answer arrived, such as on a DNS or connection
            // failure, so only the exception message is available.
            if (ex.Response != null)
            {
                using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                {
                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        strResponse = "API ERROR Message:" + reader.ReadToEnd();
                    }
                }
            }
            else
                strResponse = " Error Message:" + ex.Message;
        }
        catch (Exception ex)
        {
            strResponse = " Error Message:" + ex.Message;
        }
        finally
        {
            // Runs after the response or the error text has been set, so each call leaves one row,
            // with that text in json_Data and the request body in Headers.
            FunctionClassObj.ExecuteCommand("INSERT INTO FacebookWebHook_Log (Log_Date,json_Data,Headers) VALUES(GETDATE(),@json_Data,@Headers)", new SqlParameter("@json_Data", strResponse), new SqlParameter("@Headers", postbody));
        }
        return strResponse;
    }

    // OAuth 1.0a, HMAC-SHA1, from the account's consumer key and secret and access token and secret.
    private string OAuthHeader(string Url, SortedDictionary<string, string> FormData)
    {
        // Uses the first matching OMNI_Setup row; an empty table throws here.
        DataRow dr = dtTwitter.Rows[0];
        // Ordinal ordering sorts parameters by byte value, which the signature base string
        // requires; a culture-aware sort could order keys differently.
        SortedDictionary<string, string> OAuth = new SortedDictionary<string, string>(StringComparer.Ordinal);
        OAuth.Add("oauth_consumer_key", dr["Twitter_Consumer_Key"].ToString());
        // A new 32-hex-digit GUID for each request, so two otherwise identical requests still
        // carry different signatures.
        OAuth.Add("oauth_nonce", Guid.NewGuid().ToString("N"));
        OAuth.Add("oauth_signature_method", "HMAC-SHA1");
        // Whole seconds since the Unix epoch in UTC; Convert.ToInt64 rounds the fractional seconds
        // of TotalSeconds.
        OAuth.Add("oauth_timestamp", Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString());
        OAuth.Add("oauth_token", dr["Twitter_Access_Token"].ToString());
        OAuth.Add("oauth_version", "1.0");
        // A copy, so that form fields join the signed parameters without appearing in the header,
        // which is built from OAuth alone.
        SortedDictionary<string, string> All = new SortedDictionary<string, string>(OAuth, StringComparer.Ordinal);
        foreach (var item in FormData)
            All[item.Key] = item.Value;
        // Example for the typing call:
        // "oauth_consumer_key=...&oauth_nonce=...&...&oauth_version=1.0&recipient_id=123"; ordinal
        // order puts recipient_id last because 'r' sorts after 'o'.
        string ParameterString = string.Join("&", All.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        // Method, escaped URL and escaped parameter string joined by &; the parameter string is
        // escaped a second time here, so its & and = appear as %26 and %3D.
        string BaseString = "POST&" + Uri.EscapeDataString(Url) + "&" + Uri.EscapeDataString(ParameterString);
        // The & stays even when a secret is empty, because the key format always has two parts.
        string SigningKey = Uri.EscapeDataString(dr["Twitter_Consumer_Secret"].ToString()) + "&" + Uri.EscapeDataString(dr["Twitter_Access_Token_Secret"].ToString());
        using (HMACSHA1 Hmac = new HMACSHA1(Encoding.ASCII.GetBytes(SigningKey)))
        {
            // The signature is added only after hashing, so it is not part of its own base string,
            // and it goes into the header with the other oauth_ values.
            OAuth.Add("oauth_signature", Convert.ToBase64String(Hmac.ComputeHash(Encoding.ASCII.GetBytes(BaseString))));
        }
        // Gives a header such as OAuth oauth_consumer_key="...", oauth_nonce="...", ...,
        // oauth_version="1.0", with keys in sorted order.
        return "OAuth " + string.Join(", ", OAuth.Select(p => Uri.EscapeDataString(p.Key) + "=\"" + Uri.EscapeDataString(p.Value) + "\""));
    }
}
