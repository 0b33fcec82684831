<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminPanel.aspx.cs" Inherits="FTP2Web.AdminPanel" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>FTP2Web - Admin panel</title>
    <link href="Styles/FTP2Web.css" rel="stylesheet" type="text/css" />
    <script type="text/javascript" src="Scripts/FTP2Web.js"></script>
</head>
<body>
<form id="formAdminPanel" runat="server">
<asp:ScriptManager ID="scriptManager" runat="server" OnAsyncPostBackError="scriptManager_AsyncPostBackError" />
<div class="header">
    <asp:Image ID="imgWelcome" runat="server" ImageUrl="~/Images/welcome.gif" />
    <asp:Label ID="lblWelcome" runat="server" Text="Welcome, " EnableViewState="false" />
    <asp:Image ID="imgAdminPanel" runat="server" ImageUrl="~/Images/adminpanel.gif" />
    <asp:Label ID="lblPanelCaption" runat="server" Text="Admin panel" />
    <asp:LinkButton ID="lbSwitchPanel" runat="server" Text="User panel" OnClick="lbSwitchPanel_Click" CausesValidation="false" />
    <asp:Image ID="imgLogout" runat="server" ImageUrl="~/Images/logout.gif" AlternateText="Sign out" />
    <asp:LinkButton ID="lbLogout" runat="server" Text="Sign out" OnClick="lbLogout_Click" CausesValidation="false" />
</div>
<asp:Panel ID="pnError" runat="server" CssClass="panel">
    <img src="Images/error.gif" alt="" /> <asp:Label ID="lblError" runat="server" />
</asp:Panel>
<div class="header">
    <a href="#" onclick="selectView('pnAccountsView'); return false;"><asp:Image ID="imgAccountsView" runat="server" ImageUrl="~/Images/accountsview.gif" AlternateText="Accounts" /> Accounts</a> |
    <a href="#" onclick="selectView('pnFoldersView'); return false;"><asp:Image ID="imgFoldersView" runat="server" ImageUrl="~/Images/foldersview.gif" AlternateText="Folders" /> Folders</a> |
    <a href="#" onclick="selectView('pnSettingsView'); return false;"><asp:Image ID="imgSettingsView" runat="server" ImageUrl="~/Images/settingsview.gif" AlternateText="Settings" /> Settings</a> |
    <a href="#" onclick="selectView('pnLicenseView'); return false;"><asp:Image ID="imgLicenseView" runat="server" ImageUrl="~/Images/licenseview.gif" AlternateText="License" /> License</a>
</div>

<asp:Panel ID="pnAccountsView" runat="server">
<asp:UpdatePanel ID="upAdmins" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:ObjectDataSource ID="odsAdmins" runat="server" TypeName="FTP2Web.AdminManager" DataObjectTypeName="FTP2Web.AdminAccount"
        SelectMethod="GetAdmins" DeleteMethod="DeleteAdmin" />
    <div class="panel">
    <h3>Administrators</h3>
    <asp:Panel ID="pnAdmins" runat="server">
        <asp:GridView ID="gvAdmins" runat="server" CssClass="grid" DataSourceID="odsAdmins" DataKeyNames="Name" AutoGenerateColumns="false"
            OnRowCreated="gvAdmins_RowCreated" OnRowDataBound="gvAdmins_RowDataBound" OnDataBound="gvAdmins_DataBound"
            OnSelectedIndexChanged="gvAdmins_SelectedIndexChanged">
            <Columns>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CausesValidation="false"><img src="Images/delete.gif" alt="Delete" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbSelect" runat="server" CommandName="Select" CausesValidation="false"><img src="Images/edit.gif" alt="Edit" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                <asp:BoundField DataField="Password" HeaderText="Password" />
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:Panel ID="pnToggleAddAdmin" runat="server">
        <asp:Image ID="imgNewAdmin" runat="server" ImageUrl="~/Images/add.gif" AlternateText="New administrator" />
        <asp:LinkButton ID="lbNewAdmin" runat="server" Text="New administrator" OnClick="lbNewAdmin_Click" CausesValidation="false" />
    </asp:Panel>
    <asp:Panel ID="pnAddAdmin" runat="server" Visible="false" DefaultButton="btnAddUpdateAdmin">
        <table>
            <tr><td>Name:</td><td><asp:TextBox ID="txtNewAdminName" runat="server" EnableViewState="false" />
                <asp:RequiredFieldValidator ID="rfvNewAdminName" runat="server" ControlToValidate="txtNewAdminName" ValidationGroup="NewAdmin"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the administrator's name." />
                <asp:RegularExpressionValidator ID="revNewAdminName" runat="server" ControlToValidate="txtNewAdminName" ValidationGroup="NewAdmin"
                    ValidationExpression="\w[\w\.\-]{0,19}" Display="Dynamic" Text="*" ErrorMessage="Use up to 20 letters, digits, dots, dashes or underscores." />
                <asp:CustomValidator ID="cvNewAdminName" runat="server" ControlToValidate="txtNewAdminName" ValidationGroup="NewAdmin" EnableViewState="false"
                    OnServerValidate="cvNewAdminName_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="This name is already in use." /></td></tr>
            <tr><td>Password:</td><td><asp:TextBox ID="txtNewAdminPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="rfvNewAdminPassword" runat="server" ControlToValidate="txtNewAdminPassword" ValidationGroup="NewAdmin"
                    Display="Dynamic" Text="*" ErrorMessage="Enter a password." />
                <asp:RegularExpressionValidator ID="revNewAdminPassword" runat="server" ControlToValidate="txtNewAdminPassword" ValidationGroup="NewAdmin" EnableViewState="false"
                    ValidationExpression=".{4,32}" Display="Dynamic" Text="*" ErrorMessage="Use 4 to 32 characters for the password." /></td></tr>
            <tr><td>Confirm password:</td><td><asp:TextBox ID="txtNewAdminPasswordConfirm" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="rfvNewAdminPasswordConfirm" runat="server" ControlToValidate="txtNewAdminPasswordConfirm" ValidationGroup="NewAdmin"
                    Display="Dynamic" Text="*" ErrorMessage="Confirm the password." />
                <asp:CompareValidator ID="cvAdminPasswordsMatch" runat="server" ControlToValidate="txtNewAdminPasswordConfirm" ControlToCompare="txtNewAdminPassword"
                    ValidationGroup="NewAdmin" Display="Dynamic" Text="*" ErrorMessage="The passwords differ." /></td></tr>
            <tr><td></td><td><asp:Button ID="btnAddUpdateAdmin" runat="server" Text="Add" CommandName="Add" ValidationGroup="NewAdmin" OnClick="btnAddUpdateAdmin_Click" />
                <asp:Button ID="btnEditAdminCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnEditAdminCancel_Click" /></td></tr>
        </table>
        <asp:ValidationSummary ID="vsNewAdmin" runat="server" ValidationGroup="NewAdmin" CssClass="error" />
    </asp:Panel>
    </div>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgAdmins" runat="server" AssociatedUpdatePanelID="upAdmins"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>

<asp:UpdatePanel ID="upGroups" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:ObjectDataSource ID="odsGroups" runat="server" TypeName="FTP2Web.AccountManager" DataObjectTypeName="FTP2Web.GroupAccount"
        SelectMethod="GetGroups" DeleteMethod="DeleteGroup" OnObjectCreating="odsGroups_ObjectCreating" />
    <asp:ObjectDataSource ID="odsNTGroups" runat="server" TypeName="FTP2Web.NTAccountManager" DataObjectTypeName="FTP2Web.GroupAccount"
        SelectMethod="GetGroups" DeleteMethod="DeleteGroup" />
    <div class="panel">
    <h3>Groups</h3>
    <asp:Panel ID="pnGroups" runat="server">
        <asp:GridView ID="gvGroups" runat="server" CssClass="grid" DataSourceID="odsGroups" DataKeyNames="Id" AutoGenerateColumns="false"
            OnRowCreated="gvGroups_RowCreated" OnRowDataBound="gvGroups_RowDataBound" OnRowDeleting="gvGroups_RowDeleting"
            OnRowDeleted="gvGroups_RowDeleted" OnRowUpdated="gvGroups_RowUpdated" OnSelectedIndexChanged="gvGroups_SelectedIndexChanged">
            <Columns>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CausesValidation="false"><img src="Images/delete.gif" alt="Delete" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbSelect" runat="server" CommandName="Select" CausesValidation="false"><img src="Images/edit.gif" alt="Edit" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                <asp:BoundField DataField="Users" HeaderText="Members" />
                <asp:BoundField DataField="Description" HeaderText="Description" />
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:Panel ID="pnToggleAddGroup" runat="server">
        <asp:Image ID="imgNewGroup" runat="server" ImageUrl="~/Images/add.gif" AlternateText="New group" />
        <asp:LinkButton ID="lbNewGroup" runat="server" Text="New group" OnClick="lbNewGroup_Click" CausesValidation="false" />
    </asp:Panel>
    <asp:Panel ID="pnAddGroup" runat="server" Visible="false" DefaultButton="btnAddUpdateGroup">
        <table>
            <tr><td>Name:</td><td><asp:TextBox ID="txtNewGroupName" runat="server" />
                <asp:RequiredFieldValidator ID="rfvNewGroupName" runat="server" ControlToValidate="txtNewGroupName" ValidationGroup="NewGroup"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the group's name." />
                <asp:RegularExpressionValidator ID="revNewGroupName" runat="server" ControlToValidate="txtNewGroupName" ValidationGroup="NewGroup"
                    ValidationExpression="\w[\w\.\-]{0,19}" Display="Dynamic" Text="*" ErrorMessage="Use up to 20 letters, digits, dots, dashes or underscores." />
                <asp:CustomValidator ID="cvNewGroupName" runat="server" ControlToValidate="txtNewGroupName" ValidationGroup="NewGroup"
                    OnServerValidate="cvNewGroupName_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="This name is already in use." /></td></tr>
            <tr><td>Description:</td><td><asp:TextBox ID="txtNewGroupDescription" runat="server" Columns="40" /></td></tr>
            <tr><td><asp:Label ID="lblGroupMembers" runat="server" Text="Members:" /></td>
                <td><asp:CheckBoxList ID="cblAvailableUsers" runat="server" DataSourceID="odsUsers" DataTextField="Name" DataValueField="Name"
                    RepeatColumns="4" RepeatLayout="Flow" /></td></tr>
            <tr><td></td><td><asp:Button ID="btnAddUpdateGroup" runat="server" Text="Add" CommandName="Add" ValidationGroup="NewGroup" OnClick="btnAddUpdateGroup_Click" />
                <asp:Button ID="btnEditGroupCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnEditGroupCancel_Click" /></td></tr>
        </table>
        <asp:ValidationSummary ID="vsNewGroup" runat="server" ValidationGroup="NewGroup" CssClass="error" />
    </asp:Panel>
    </div>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgGroups" runat="server" AssociatedUpdatePanelID="upGroups"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>

<asp:UpdatePanel ID="upUsers" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:ObjectDataSource ID="odsUsers" runat="server" TypeName="FTP2Web.AccountManager" DataObjectTypeName="FTP2Web.UserAccount"
        SelectMethod="GetUsers" DeleteMethod="DeleteUser" OnObjectCreating="odsUsers_ObjectCreating" />
    <asp:ObjectDataSource ID="odsNTUsers" runat="server" TypeName="FTP2Web.NTAccountManager" DataObjectTypeName="FTP2Web.UserAccount"
        SelectMethod="GetUsers" DeleteMethod="DeleteUser" />
    <div class="panel">
    <h3>Users</h3>
    <asp:Panel ID="pnUsers" runat="server">
        <asp:GridView ID="gvUsers" runat="server" CssClass="grid" DataSourceID="odsUsers" DataKeyNames="Id" AutoGenerateColumns="false"
            OnRowCreated="gvUsers_RowCreated" OnRowDataBound="gvUsers_RowDataBound" OnRowDeleting="gvUsers_RowDeleting"
            OnRowDeleted="gvUsers_RowDeleted" OnSelectedIndexChanged="gvUsers_SelectedIndexChanged">
            <Columns>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CausesValidation="false"><img src="Images/delete.gif" alt="Delete" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbSelect" runat="server" CommandName="Select" CausesValidation="false"><img src="Images/edit.gif" alt="Edit" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                <asp:TemplateField>
                    <HeaderTemplate>Password <asp:ImageButton ID="ibtnShowPasswords" runat="server" ImageUrl="~/Images/showpasswords.gif"
                        AlternateText="Show or hide passwords" CausesValidation="false" OnClick="ibtnShowPasswords_Click" /></HeaderTemplate>
                    <ItemTemplate><%# Server.HtmlEncode((string)Eval("Password")) %></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="Groups" HeaderText="Groups" />
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:Panel ID="pnToggleAddUser" runat="server">
        <asp:Image ID="imgNewUser" runat="server" ImageUrl="~/Images/add.gif" AlternateText="New user" />
        <asp:LinkButton ID="lbNewUser" runat="server" Text="New user" OnClick="lbNewUser_Click" CausesValidation="false" />
    </asp:Panel>
    <asp:Panel ID="pnAddUser" runat="server" Visible="false" DefaultButton="btnAddUpdateUser">
        <table>
            <tr><td>Name:</td><td><asp:TextBox ID="txtNewUserName" runat="server" />
                <asp:RequiredFieldValidator ID="rfvNewUserName" runat="server" ControlToValidate="txtNewUserName" ValidationGroup="NewUser"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the user's name." />
                <asp:RegularExpressionValidator ID="revNewUserName" runat="server" ControlToValidate="txtNewUserName" ValidationGroup="NewUser"
                    ValidationExpression="\w[\w\.\-]{0,19}" Display="Dynamic" Text="*" ErrorMessage="Use up to 20 letters, digits, dots, dashes or underscores." />
                <asp:CustomValidator ID="cvNewUserName" runat="server" ControlToValidate="txtNewUserName" ValidationGroup="NewUser"
                    OnServerValidate="cvNewUserName_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="This name is already in use." /></td></tr>
            <tr><td>Password:</td><td><asp:TextBox ID="txtNewUserPassword" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="rfvNewUserPassword" runat="server" ControlToValidate="txtNewUserPassword" ValidationGroup="NewUser"
                    Display="Dynamic" Text="*" ErrorMessage="Enter a password." />
                <asp:RegularExpressionValidator ID="revNewUserPassword" runat="server" ControlToValidate="txtNewUserPassword" ValidationGroup="NewUser" EnableViewState="false"
                    ValidationExpression=".{4,32}" Display="Dynamic" Text="*" ErrorMessage="Use 4 to 32 characters for the password." /></td></tr>
            <tr><td><asp:Label ID="lblUserPasswordConfirm" runat="server" Text="Confirm password:" /></td><td><asp:TextBox ID="txtNewUserPasswordConfirm" runat="server" TextMode="Password" />
                <asp:RequiredFieldValidator ID="rfvNewUserPasswordConfirm" runat="server" ControlToValidate="txtNewUserPasswordConfirm" ValidationGroup="NewUser"
                    Display="Dynamic" Text="*" ErrorMessage="Confirm the password." />
                <asp:CompareValidator ID="cvUserPasswordsMatch" runat="server" ControlToValidate="txtNewUserPasswordConfirm" ControlToCompare="txtNewUserPassword"
                    ValidationGroup="NewUser" Display="Dynamic" Text="*" ErrorMessage="The passwords differ." /></td></tr>
            <tr><td><asp:Label ID="lblGroupMembership" runat="server" Text="Groups:" /></td>
                <td><asp:CheckBoxList ID="cblAvailableGroups" runat="server" DataSourceID="odsGroups" DataTextField="Name" DataValueField="Name"
                    RepeatColumns="4" RepeatLayout="Flow" /></td></tr>
            <tr><td></td><td><asp:Button ID="btnAddUpdateUser" runat="server" Text="Add" CommandName="Add" ValidationGroup="NewUser" OnClick="btnAddUpdateUser_Click" />
                <asp:Button ID="btnEditUserCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnEditUserCancel_Click" /></td></tr>
        </table>
        <asp:ValidationSummary ID="vsNewUser" runat="server" ValidationGroup="NewUser" CssClass="error" />
    </asp:Panel>
    </div>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgUsers" runat="server" AssociatedUpdatePanelID="upUsers"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
</asp:Panel>

<asp:Panel ID="pnFoldersView" runat="server">
<asp:UpdatePanel ID="upFolders" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <asp:ObjectDataSource ID="odsFolders" runat="server" TypeName="FTP2Web.FolderManager" DataObjectTypeName="FTP2Web.FtpFolder"
        SelectMethod="GetFolders" DeleteMethod="DeleteFolder" OnObjectCreating="odsFolders_ObjectCreating" OnSelecting="odsFolders_Selecting" />
    <div class="panel">
    <h3>Folders</h3>
    <asp:Panel ID="pnFolders" runat="server">
        <asp:GridView ID="gvFolders" runat="server" CssClass="grid" DataSourceID="odsFolders" DataKeyNames="Id" AutoGenerateColumns="false"
            OnRowCreated="gvFolders_RowCreated" OnRowDataBound="gvFolders_RowDataBound" OnRowDeleting="gvFolders_RowDeleting"
            OnRowCommand="gvFolders_RowCommand" OnSelectedIndexChanged="gvFolders_SelectedIndexChanged">
            <Columns>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CausesValidation="false"><img src="Images/delete.gif" alt="Delete" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:TemplateField><ItemTemplate><asp:LinkButton ID="lbSelect" runat="server" CommandName="Select" CausesValidation="false"><img src="Images/folderedit.gif" alt="Edit" border="0" /></asp:LinkButton></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                <asp:BoundField DataField="Description" HeaderText="Description" />
                <asp:BoundField DataField="OwnerName" HeaderText="Owner" HtmlEncode="False" />
                <asp:TemplateField><ItemTemplate><asp:HyperLink ID="hlOpenFolder" runat="server" ImageUrl="~/Images/open.gif" Text="Open" Target="_blank" /></ItemTemplate></asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:Panel ID="pnToggleAddFolder" runat="server">
        <asp:Image ID="imgNewFolder" runat="server" ImageUrl="~/Images/newfolder.gif" AlternateText="New folder" />
        <asp:LinkButton ID="lbNewFolder" runat="server" Text="New folder" OnClick="lbNewFolder_Click" CausesValidation="false" />
    </asp:Panel>
    <asp:Panel ID="pnAddFolder" runat="server" Visible="false" DefaultButton="btnAddUpdateFolder">
        <table>
            <tr><td>Name:</td><td><asp:TextBox ID="txtNewFolderName" runat="server" />
                <asp:RequiredFieldValidator ID="rfvNewFolderName" runat="server" ControlToValidate="txtNewFolderName" ValidationGroup="NewFolder"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the folder's name." />
                <asp:RegularExpressionValidator ID="revNewFolderName" runat="server" ControlToValidate="txtNewFolderName" ValidationGroup="NewFolder"
                    ValidationExpression="\w[\w\.\- ]{0,49}" Display="Dynamic" Text="*" ErrorMessage="Use up to 50 letters, digits, spaces, dots, dashes or underscores." />
                <asp:CustomValidator ID="cvNewFolderName" runat="server" ControlToValidate="txtNewFolderName" ValidationGroup="NewFolder"
                    OnServerValidate="cvNewFolderName_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="This name is already in use." /></td></tr>
            <tr><td>Description:</td><td><asp:TextBox ID="txtNewFolderDescription" runat="server" Columns="40" /></td></tr>
            <tr><td>Owner:</td><td><asp:DropDownList ID="ddlAvailableOwners" runat="server" /></td></tr>
            <tr><td>Location:</td><td><asp:Panel ID="pnFolderLocation" runat="server">
                <asp:RadioButton ID="rbDefaultLocation" runat="server" GroupName="Location" Text="Default (in the owner's data folder)" Checked="true" /><br />
                <asp:RadioButton ID="rbCustomLocation" runat="server" GroupName="Location" Text="Physical path (%username% stands for the user):" />
                <asp:TextBox ID="txtNewFolderLocation" runat="server" Columns="40" />
                <asp:CustomValidator ID="cvNewFolderLocation" runat="server" ControlToValidate="txtNewFolderLocation" ValidationGroup="NewFolder"
                    OnServerValidate="cvNewFolderLocation_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="The root of the physical path does not exist." />
                <br /><asp:Label ID="lblDemo" runat="server" Visible="false" /></asp:Panel></td></tr>
            <tr><td>Permissions:</td><td><asp:CheckBox ID="cbAllowRead" runat="server" Text="Read" Checked="true" />
                <asp:CheckBox ID="cbAllowWrite" runat="server" Text="Write" Checked="true" />
                <span id="dhbFolderPermissions" runat="server"><img src="Images/help.gif" alt="Help" /><span style="display:none">What the owner may do
                    with the folder's files through FTP: read (download) and write (upload, rename, delete).</span></span></td></tr>
            <tr><td></td><td><asp:CheckBox ID="cbConcealFtpName" runat="server" Text="Conceal the FTP name" />
                <span id="dhbConcealFtpName" runat="server"><img src="Images/help.gif" alt="Help" /><span style="display:none">The folder gets
                    a random FTP name instead of its own, so that nobody can guess its FTP address.</span></span></td></tr>
            <tr><td></td><td><asp:Button ID="btnAddUpdateFolder" runat="server" Text="Add" CommandName="Add" ValidationGroup="NewFolder" OnClick="btnAddUpdateFolder_Click" />
                <asp:Button ID="btnEditFolderCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnEditFolderCancel_Click" /></td></tr>
        </table>
        <asp:ValidationSummary ID="vsNewFolder" runat="server" ValidationGroup="NewFolder" CssClass="error" />
    </asp:Panel>
    </div>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgFolders" runat="server" AssociatedUpdatePanelID="upFolders"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
</asp:Panel>

<asp:Panel ID="pnSettingsView" runat="server">
<asp:UpdatePanel ID="upSettings" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <div class="panel">
    <h3>Security</h3>
    <asp:Label ID="lblAuthMode" runat="server" Text="Authentication mode:" />
    <asp:DropDownList ID="ddlAuthMode" runat="server"><asp:ListItem>Forms</asp:ListItem><asp:ListItem>Windows</asp:ListItem></asp:DropDownList>
    <asp:Panel ID="pnWinAuthSettings" runat="server">
        Windows accounts of: <asp:RadioButton ID="rbLocalComputer" runat="server" GroupName="Directory" Text="this computer" />
        <asp:RadioButton ID="rbActiveDirectory" runat="server" GroupName="Directory" Text="the directory" />
        <asp:TextBox ID="txtDirectoryRoot" runat="server" Columns="40" />
        <asp:CustomValidator ID="cvDirectoryRoot" runat="server" ControlToValidate="txtDirectoryRoot" ValidationGroup="Settings"
            OnServerValidate="cvDirectoryRoot_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="The directory root does not exist." />
    </asp:Panel>
    <asp:Panel ID="pnUserPermissionSettings" runat="server">
        <asp:CheckBox ID="cbAllowRegistration" runat="server" Text="Allow users to register" /><br />
        <asp:CheckBox ID="cbEnableFolderBrowser" runat="server" Text="Enable the folder browser" />
    </asp:Panel>
    </div>
    <div class="panel">
    <h3>Data storage</h3>
    <asp:Panel ID="pnDataStorageSettings" runat="server">
        <table>
            <tr><td>Data store root:</td><td><asp:TextBox ID="txtFilesystemRoot" runat="server" Columns="50" />
                <asp:RequiredFieldValidator ID="rfvFilesystemRoot" runat="server" ControlToValidate="txtFilesystemRoot" ValidationGroup="Settings"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the data store root." />
                <asp:CustomValidator ID="cvFilesystemRoot" runat="server" ControlToValidate="txtFilesystemRoot" ValidationGroup="Settings"
                    OnServerValidate="cvFilesystemRoot_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="The data store root does not exist." /></td></tr>
            <tr><td>FTP root:</td><td><asp:TextBox ID="txtFtpRoot" runat="server" Columns="50" />
                <asp:RequiredFieldValidator ID="rfvFtpRoot" runat="server" ControlToValidate="txtFtpRoot" ValidationGroup="Settings"
                    Display="Dynamic" Text="*" ErrorMessage="Enter the FTP root." />
                <asp:CustomValidator ID="cvFtpRoot" runat="server" ControlToValidate="txtFtpRoot" ValidationGroup="Settings"
                    OnServerValidate="cvFtpRoot_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="The FTP root does not exist in IIS." /></td></tr>
            <tr><td>FTP host name:</td><td><asp:TextBox ID="txtFtpHost" runat="server" Columns="50" /></td></tr>
        </table>
        <asp:CheckBox ID="cbAllowCreateFolders" runat="server" Text="Allow users to create folders" /><br />
        <asp:CheckBox ID="cbDeleteFtpDirectories" runat="server" Text="Delete FTP directories with their folders and accounts" /><br />
        <asp:CheckBox ID="cbDeleteFilesystemDirectories" runat="server" Text="Delete data folders with their folders and accounts" />
    </asp:Panel>
    </div>
    <div class="panel">
    <h3>Operation account</h3>
    <asp:Panel ID="pnOperationAccount" runat="server">
        <table>
            <tr><td>Name:</td><td><asp:TextBox ID="txtOperationAccountName" runat="server" />
                <asp:RegularExpressionValidator ID="revOperationAccountName" runat="server" ControlToValidate="txtOperationAccountName" ValidationGroup="Settings"
                    ValidationExpression="[\w\.\-\\@]{1,64}" Display="Dynamic" Text="*" ErrorMessage="The operation account's name is not valid." />
                <asp:CustomValidator ID="cvOperationAccountName" runat="server" ControlToValidate="txtOperationAccountName" ValidationGroup="Settings"
                    OnServerValidate="cvOperationAccountName_ServerValidate" Display="Dynamic" Text="*" ErrorMessage="The operation account cannot sign in." /></td></tr>
            <tr><td>Password:</td><td><asp:TextBox ID="txtOperationAccountPassword" runat="server" TextMode="Password" />
                <asp:RegularExpressionValidator ID="revOperationAccountPassword" runat="server" ControlToValidate="txtOperationAccountPassword" ValidationGroup="Settings"
                    ValidationExpression=".{1,64}" Display="Dynamic" Text="*" ErrorMessage="Use up to 64 characters for the password." /></td></tr>
            <tr><td>Confirm password:</td><td><asp:TextBox ID="txtOperationAccountPasswordConfirm" runat="server" TextMode="Password" />
                <asp:CompareValidator ID="cvOperationAccountPasswordConfirm" runat="server" ControlToValidate="txtOperationAccountPasswordConfirm"
                    ControlToCompare="txtOperationAccountPassword" ValidationGroup="Settings" Display="Dynamic" Text="*" ErrorMessage="The passwords differ." /></td></tr>
        </table>
    </asp:Panel>
    <asp:Label ID="lblAspNetAccount" runat="server" Visible="false" /><br />
    <asp:Label ID="lblUnableOperationAccount" runat="server" Visible="false"
        Text="* On Windows Vista and later the operation account is not used: set impersonation as described in the administrator's guide." />
    </div>
    <asp:ValidationSummary ID="vsSettings" runat="server" ValidationGroup="Settings" CssClass="error" />
    <asp:Button ID="btnSaveSettings" runat="server" Text="Save" ValidationGroup="Settings" OnClick="btnSaveSettings_Click" />
    <asp:Panel ID="pnSuccessMessage" runat="server" Visible="false" EnableViewState="false">
        <asp:Image ID="imgSuccessMessage" runat="server" ImageUrl="~/Images/success.gif" />
        <asp:Label ID="lblSuccessMessage" runat="server" Text="The settings are saved." />
    </asp:Panel>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgSettings" runat="server" AssociatedUpdatePanelID="upSettings"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
</asp:Panel>

<asp:Panel ID="pnLicenseView" runat="server">
<asp:UpdatePanel ID="upLicense" runat="server" UpdateMode="Conditional"><ContentTemplate>
    <div class="panel">
    <h3>License</h3>
    <asp:Label ID="lblLicenseStatus" runat="server" />
    <asp:Panel ID="pnLicenseInfo" runat="server">
        <asp:Label ID="lblProductName" runat="server" Text="Product: " /><br />
        <asp:Label ID="lblProductVersion" runat="server" Text="Version: " /><br />
        <asp:Label ID="lblLicenseCount" runat="server" Text="Licenses: " /><br />
        <asp:Label ID="lblUserCount" runat="server" Text="Users: " />
    </asp:Panel>
    <asp:Panel ID="pnEnterKey" runat="server" DefaultButton="btnRegister">
        License key: <asp:TextBox ID="txtLicenseKey" runat="server" Columns="60" />
        <asp:Button ID="btnRegister" runat="server" Text="Register" ValidationGroup="Register" OnClick="btnRegister_Click" />
        <asp:CustomValidator ID="cvRegister" runat="server" ValidationGroup="Register" OnServerValidate="cvRegister_ServerValidate"
            Display="Dynamic" CssClass="error" ErrorMessage="The license key is not valid." />
    </asp:Panel>
    </div>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdateProgress ID="uprgLicense" runat="server" AssociatedUpdatePanelID="upLicense"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
</asp:Panel>
</form>
</body>
</html>
