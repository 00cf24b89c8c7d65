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
    FunciotnClass FunctionClassObj = new FunciotnClass();

    string CID = "";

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
