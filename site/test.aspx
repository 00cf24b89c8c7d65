<%@ Page Language="C#" AutoEventWireup="true" Inherits="Test" %>
<!DOCTYPE html>
<html>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="lbl1" runat="server" />
    </form>
</body>
</html>
