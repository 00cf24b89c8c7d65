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
    FunciotnClass FunctionClassObj = new FunciotnClass();
    string CID = "";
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
