<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Logout.aspx.cs" Inherits="FTP2Web.Logout" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>FTP2Web - Signed out</title>
    <link href="Styles/FTP2Web.css" rel="stylesheet" type="text/css" />
</head>
<body>
    <form id="formLogout" runat="server">
        <div class="panel">
            <asp:Label ID="lblEndSessionMessage" runat="server" Text="Your session has ended." /><br />
            <asp:HyperLink ID="hlGoAdminPanel" runat="server" NavigateUrl="~/AdminPanel.aspx" Text="Admin panel" />
            <asp:HyperLink ID="hlGoUserPanel" runat="server" NavigateUrl="~/Default.aspx" Text="User panel" />
            <asp:HyperLink ID="hlCloseWindow" runat="server" NavigateUrl="javascript:window.close();" Text="Close window" />
        </div>
    </form>
</body>
</html>
