/// <summary>
/// An ASP.NET page base class that adds nothing to System.Web.UI.Page.
/// </summary>
public class MyDataPage : System.Web.UI.Page
{
}
