/*
 * Hands each logged-in chat session, oldest start date first, to ChatHub.AutoAssignChat, then
 * writes a plain-text status to the response.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class autoassignchat : System.Web.UI.Page
{

   FunctionClass FunctionClassObj = new FunctionClass();
   
    protected void Page_Load(object sender, EventArgs e)
    {
        // The left join keeps sessions with no Chat_Mapping_Master row, and any null column
        // reaches AutoAssignChat as an empty string through DBNull.ToString.
        DataTable dt = FunctionClassObj.GetData("select Client_chat_Login.Sessionid,URL,ChatType,Connection_id FROM Client_chat_Login " +
            " LEFT join Chat_Mapping_Master on Chat_Mapping_Master.Sessionid = Client_chat_Login.Sessionid " +
            "order by StartDate asc");
        int i = 0;
        while (i < dt.Rows.Count)
        {
           
            
                ChatHub.AutoAssignChat(dt.Rows[i]["Sessionid"].ToString(), dt.Rows[i]["URL"].ToString(), dt.Rows[i]["ChatType"].ToString(),dt.Rows[i]["Connection_id"].ToString());
            
            i++;
        }
        // "success" only means at least one row was passed on, not that any assignment worked.
        if (dt.Rows.Count > 0)
        {
            Response.Write("success");
        }
        else
        {
            Response.Write("No chat pending");
        }
    }
}
