<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Error.aspx.cs" Inherits="FTP2Web.Error" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>FTP2Web - Error</title>
    <link href="Styles/FTP2Web.css" rel="stylesheet" type="text/css" />
</head>
<body>
    <form id="formError" runat="server">
        <div class="header">
            <asp:Image ID="imgWelcome" runat="server" ImageUrl="~/Images/welcome.gif" />
            <asp:Label ID="lblWelcome" runat="server" Text="Welcome, " />
            <asp:Image ID="imgError" runat="server" ImageUrl="~/Images/error.gif" />
            <asp:Label ID="lblPanelCaption" runat="server" Text="Error" />
            <asp:Image ID="imgLogout" runat="server" ImageUrl="~/Images/logout.gif" AlternateText="Sign out" />
            <asp:LinkButton ID="lbLogout" runat="server" Text="Sign out" OnClick="lbLogout_Click" CausesValidation="false" />
        </div>
        <div id="pnError" runat="server" class="panel"></div>
    </form>
</body>
</html>
