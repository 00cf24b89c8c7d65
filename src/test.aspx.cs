/*
 * A web page class whose load handler sends one fixed template message, with helpers beside it.
 * One shortens a URL through a configured web API, one turns each character of a string into a
 * byte and decodes the bytes as UTF-8, and one downloads a file into a per-sender folder under the
 * upload directory. The only shared state is the API base address, read from configuration.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Profile;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Linq;
using System.Net;
using System.Text;

public class Test : System.Web.UI.Page
{
    protected Label lbl1;
    protected HtmlForm form1;

    FunctionClass fobj = new FunctionClass();
    /// <summary>
    /// This is read when the class is first used, and the public service root is the fallback. It
    /// must end with a slash because the endpoint path is appended directly.
    /// </summary>
    static string TinyUrlApi = System.Configuration.ConfigurationManager.AppSettings["TinyUrlApi"] ?? "https://tinyurl.com/";

    protected  DefaultProfile Profile
    {
        get
        {
            return ((DefaultProfile)(this.Context.Profile));
        }
    }

    protected  HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        whatsapp.SendTemplateMessage("WEBFORM QRY @ CONTACTDESK\r\nName: Rahul Verma\r\nEmail: rahul.verma@mail.example\r\nPhoneNo: 9000000003\r\nCompany: Example Traders\r\nQuery: Softwares Required\r\nLead Sent to => Priya", "919000000001", "919000000002", "32546");
    }

    private string GetDomain(string url)
    {
        int index = url.IndexOf("//");
        string host = index >= 0 ? url.Substring(index + 2) : url;
        return host.Split('/')[0];
    }

    public static string MakeTinyUrl(string Url)
    {
       
        try
        {
            // Strings of 12 characters or fewer, including empty ones, are returned without a
            // request. A null Url throws here, so the catch returns null.
            if (Url.Length <= 12)
            {
                return Url;
            }
            if (!Url.ToLower().StartsWith("http") && !Url.ToLower().StartsWith("ftp"))
            {
               Url = "https://" + Url;
            }
            // The whole URL is percent-escaped so its own query string stays one parameter, and
            // the response body is taken verbatim as the short link.
            WebRequest request = WebRequest.Create(TinyUrlApi + "api-create.php?url=" + Uri.EscapeDataString(Url));
            WebResponse response = request.GetResponse();
            string tinyUrl;
            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                tinyUrl = sr.ReadToEnd();
            }
            return tinyUrl;
        }
        catch (Exception)
        {
            return Url;
        }
    }
        
    public string DecodeUtf(string txt)
    {
        // Convert.ToByte throws for any character above 255, so this only suits text stored one
        // byte per character. For example, "Ã©" becomes "é".
        var chars = txt.ToArray();
        byte[] strBytes = new byte[chars.Length];
        for (int j = 0; chars.Length > j; j++)
        {
            strBytes[j] = Convert.ToByte(chars[j]);
        }
        string text = Encoding.UTF8.GetString(strBytes);
        // As a side effect, the decoded text is also shown in the page label.
        lbl1.Text = text;
        return text;
    }

    public string SaveFileFromFB(string APIString, string senderid)
    {
        // This runs outside the try, so a malformed APIString throws to the caller.
        Uri uri = new Uri(APIString);
        FileInfo info = new FileInfo(uri.AbsolutePath);
        string status = string.Empty;
        try
        {


            // A trailing separator is added so the prefix check cannot accept a sibling folder
            // such as UploadFiles2.
            string uploadRoot = Path.GetFullPath(Server.MapPath("\\UploadFiles")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Only the file name from the URL path is used, and GetFullPath resolves any ".."
            // before the check. The senderid folder is not created here, so if it is missing the
            // write fails.
            string targetPath = Path.GetFullPath(Path.Combine(uploadRoot, senderid ?? string.Empty, info.Name));
            if (!targetPath.StartsWith(uploadRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The target path is outside the upload folder.");
            }

            var myRequest = (HttpWebRequest)WebRequest.Create(APIString);
            var response = (HttpWebResponse)myRequest.GetResponse();
            MemoryStream stream = new MemoryStream();
            using (response)
                response.GetResponseStream().CopyTo(stream);
            System.IO.File.WriteAllBytes(targetPath, stream.ToArray());
            status = "";
        }
        catch (Exception ex)
        {
            // Any failure returns the source URL, while success returns an empty string.
            status = APIString;
        }
        return (status);
    }

}
