<%@ Page Language="C#" AutoEventWireup="true" Inherits="ClientChat" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Agent Chat</title></head>
<body>
    <form id="form1" runat="server">
        <asp:HiddenField ID="IP" runat="server" />
        <asp:HiddenField ID="IsRemarks" runat="server" />
    </form>
</body>
</html>
