<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="FTP2Web.Login" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>FTP2Web - Sign in</title>
    <link href="Styles/FTP2Web.css" rel="stylesheet" type="text/css" />
</head>
<body>
    <form id="formLogin" runat="server" defaultbutton="btnLogin">
        <div class="panel">
            <h2>Sign in</h2>
            <table>
                <tr><td>User name:</td><td><asp:TextBox ID="txtUserName" runat="server" />
                    <asp:RequiredFieldValidator ID="rfvUserName" runat="server" ControlToValidate="txtUserName"
                        ValidationGroup="Login" Text="*" ErrorMessage="Enter the user name." /></td></tr>
                <tr><td>Password:</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
                <tr><td></td><td><asp:Button ID="btnLogin" runat="server" Text="Sign in" ValidationGroup="Login" OnClick="btnLogin_Click" /></td></tr>
            </table>
            <asp:Label ID="lblLoginError" runat="server" CssClass="error" EnableViewState="false" />
        </div>
        <asp:Panel ID="pnRegister" runat="server" CssClass="panel">
            <h2>Register</h2>
            <table>
                <tr><td>User name:</td><td><asp:TextBox ID="txtRegUserName" runat="server" />
                    <asp:RequiredFieldValidator ID="rfvRegUserName" runat="server" ControlToValidate="txtRegUserName"
                        ValidationGroup="Register" Text="*" ErrorMessage="Enter a user name." />
                    <asp:RegularExpressionValidator ID="revRegUserName" runat="server" ControlToValidate="txtRegUserName"
                        ValidationGroup="Register" ValidationExpression="[\w\.\-]{1,20}" Text="*"
                        ErrorMessage="Use up to 20 letters, digits, dots, dashes or underscores." /></td></tr>
                <tr><td>Password:</td><td><asp:TextBox ID="txtRegPassword" runat="server" TextMode="Password" />
                    <asp:RequiredFieldValidator ID="rfvRegPassword" runat="server" ControlToValidate="txtRegPassword"
                        ValidationGroup="Register" Text="*" ErrorMessage="Enter a password." /></td></tr>
                <tr><td>Confirm password:</td><td><asp:TextBox ID="txtRegPasswordConfirm" runat="server" TextMode="Password" />
                    <asp:CompareValidator ID="cvRegPasswordsMatch" runat="server" ControlToValidate="txtRegPasswordConfirm"
                        ControlToCompare="txtRegPassword" ValidationGroup="Register" Text="*" ErrorMessage="The passwords differ." /></td></tr>
                <tr><td></td><td><asp:Image ID="imgCaptcha" runat="server" Width="200" Height="50" AlternateText="Captcha" /></td></tr>
                <tr><td>Text in the picture:</td><td><asp:TextBox ID="txtCaptcha" runat="server" autocomplete="off" />
                    <asp:RequiredFieldValidator ID="rfvCaptcha" runat="server" ControlToValidate="txtCaptcha"
                        ValidationGroup="Register" Text="*" ErrorMessage="Enter the text of the picture." /></td></tr>
                <tr><td></td><td><asp:Button ID="btnRegister" runat="server" Text="Register" ValidationGroup="Register" OnClick="btnRegister_Click" /></td></tr>
            </table>
            <asp:ValidationSummary ID="vsRegister" runat="server" ValidationGroup="Register" CssClass="error" />
            <asp:Label ID="lblRegisterError" runat="server" CssClass="error" EnableViewState="false" />
        </asp:Panel>
    </form>
</body>
</html>
