<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="_Default.aspx.cs" Inherits="FTP2Web._Default" EnableEventValidation="false" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>FTP2Web - User panel</title>
    <link href="Styles/FTP2Web.css" rel="stylesheet" type="text/css" />
    <script type="text/javascript" src="Scripts/FTP2Web.js"></script>
</head>
<body>
    <form id="formMain" runat="server">
        <asp:ScriptManager ID="scriptManager" runat="server" OnAsyncPostBackError="scriptManager_AsyncPostBackError" />
        <div class="header">
            <asp:Image ID="imgWelcome" runat="server" ImageUrl="~/Images/welcome.gif" />
            <asp:Label ID="lblWelcome" runat="server" Text="Welcome, " EnableViewState="false" />
            <asp:Image ID="imgAdminPanel" runat="server" ImageUrl="~/Images/userpanel.gif" />
            <asp:Label ID="lblPanelCaption" runat="server" Text="User panel" />
            <asp:LinkButton ID="lbSwitchPanel" runat="server" Text="Admin panel" OnClick="lbSwitchPanel_Click" CausesValidation="false" />
            <asp:Image ID="imgLogout" runat="server" ImageUrl="~/Images/logout.gif" AlternateText="Sign out" />
            <asp:LinkButton ID="lbLogout" runat="server" Text="Sign out" OnClick="lbLogout_Click" CausesValidation="false" />
        </div>
        <asp:Panel ID="pnError" runat="server" CssClass="panel">
            <asp:Label ID="lblError" runat="server" CssClass="error" />
        </asp:Panel>
        <asp:UpdatePanel ID="upFolders" runat="server">
            <ContentTemplate>
                <asp:ObjectDataSource ID="odsFolders" runat="server" TypeName="FTP2Web.FolderManager"
                    SelectMethod="GetFolders" DeleteMethod="DeleteFolder" DataObjectTypeName="FTP2Web.FtpFolder"
                    OnObjectCreating="odsFolders_ObjectCreating" OnSelecting="odsFolders_Selecting" />
                <asp:Panel ID="pnFolders" runat="server" CssClass="panel">
                    <h2>Folders</h2>
                    <asp:GridView ID="gvFolders" runat="server" DataSourceID="odsFolders" DataKeyNames="Id"
                        AutoGenerateColumns="false" CssClass="grid" EmptyDataText="No folders."
                        OnRowCreated="gvFolders_RowCreated" OnRowDataBound="gvFolders_RowDataBound"
                        OnRowCommand="gvFolders_RowCommand" OnSelectedIndexChanged="gvFolders_SelectedIndexChanged">
                        <Columns>
                            <asp:CommandField ShowDeleteButton="true" ButtonType="Link"
                                DeleteText="<img src='Images/delete.gif' alt='Delete' border='0' />" />
                            <asp:CommandField ShowSelectButton="true" ButtonType="Image"
                                SelectImageUrl="~/Images/folderedit.gif" SelectText="Edit" />
                            <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                            <asp:BoundField DataField="Description" HeaderText="Description" />
                            <asp:BoundField DataField="OwnerName" HeaderText="Owner" HtmlEncode="False" />
                            <asp:TemplateField>
                                <ItemTemplate>
                                    <asp:ImageButton ID="ibtnBrowseFolder" runat="server" ImageUrl="~/Images/browse.gif"
                                        AlternateText="Browse" CommandName="BrowseFolder" CommandArgument='<%# Eval("Id") %>' CausesValidation="false" />
                                </ItemTemplate>
                            </asp:TemplateField>
                            <asp:TemplateField>
                                <ItemTemplate>
                                    <asp:HyperLink ID="hlOpenFolder" runat="server" ImageUrl="~/Images/open.gif" Text="Open" Target="_blank" />
                                </ItemTemplate>
                            </asp:TemplateField>
                        </Columns>
                    </asp:GridView>
                    <asp:Panel ID="pnToggleAddFolder" runat="server">
                        <asp:Image ID="imgNewFolder" runat="server" ImageUrl="~/Images/newfolder.gif" />
                        <asp:LinkButton ID="lbNewFolder" runat="server" Text="New folder" OnClick="lbNewFolder_Click" CausesValidation="false" />
                    </asp:Panel>
                    <asp:UpdateProgress ID="uprgFolders" runat="server" AssociatedUpdatePanelID="upFolders">
                        <ProgressTemplate>Working...</ProgressTemplate>
                    </asp:UpdateProgress>
                </asp:Panel>
                <asp:Panel ID="pnAddFolder" runat="server" CssClass="panel" Visible="false" DefaultButton="btnAddUpdateFolder">
                    <table>
                        <tr><td>Name:</td><td><asp:TextBox ID="txtNewFolderName" runat="server" MaxLength="64" />
                            <asp:RequiredFieldValidator ID="rfvNewFolderName" runat="server" ControlToValidate="txtNewFolderName"
                                ValidationGroup="NewFolder" Text="*" ErrorMessage="Enter the folder name." Display="Dynamic" />
                            <asp:RegularExpressionValidator ID="revNewFolderName" runat="server" ControlToValidate="txtNewFolderName"
                                ValidationGroup="NewFolder" ValidationExpression='[^\\/:\*\?"<>\|%]+' Text="*" Display="Dynamic"
                                ErrorMessage="A folder name cannot hold \ / : * ? &quot; &lt; &gt; | or %." />
                            <asp:CustomValidator ID="cvNewFolderName" runat="server" ControlToValidate="txtNewFolderName"
                                ValidationGroup="NewFolder" OnServerValidate="cvNewFolderName_ServerValidate" Text="*" Display="Dynamic"
                                ErrorMessage="A folder with this name exists." /></td></tr>
                        <tr><td>Description:</td><td><asp:TextBox ID="txtNewFolderDescription" runat="server" /></td></tr>
                        <tr><td>Owner:</td><td><asp:DropDownList ID="ddlAvailableOwners" runat="server" /></td></tr>
                        <tr><td>Access:</td><td><asp:CheckBox ID="cbAllowRead" runat="server" Text="Read" Checked="true" />
                            <asp:CheckBox ID="cbAllowWrite" runat="server" Text="Write" Checked="true" /></td></tr>
                        <tr><td></td><td><asp:CheckBox ID="cbConcealFtpName" runat="server" Text="Conceal the FTP name" /></td></tr>
                        <tr><td></td><td><asp:Button ID="btnAddUpdateFolder" runat="server" Text="Add" CommandName="Add"
                                ValidationGroup="NewFolder" OnClick="btnAddUpdateFolder_Click" />
                            <asp:Button ID="btnEditFolderCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="btnEditFolderCancel_Click" /></td></tr>
                    </table>
                    <asp:ValidationSummary ID="vsNewFolder" runat="server" ValidationGroup="NewFolder" CssClass="error" />
                </asp:Panel>
                <asp:Panel ID="pnFileBrowser" runat="server" CssClass="panel" Visible="false">
                    <table>
                        <tr>
                            <td valign="top"><asp:Panel ID="pnTree" runat="server">
                                <asp:TreeView ID="tvFileList" runat="server" EnableClientScript="false"
                                    OnTreeNodePopulate="tvFileList_TreeNodePopulate" OnSelectedNodeChanged="tvFileList_SelectedNodeChanged">
                                    <SelectedNodeStyle Font-Bold="true" />
                                </asp:TreeView>
                            </asp:Panel></td>
                            <td valign="top"><asp:Panel ID="pnList" runat="server">
                                <asp:GridView ID="gvFileList" runat="server" AutoGenerateColumns="false" CssClass="grid"
                                    OnRowDataBound="gvFileList_RowDataBound" OnSelectedIndexChanging="gvFileList_SelectedIndexChanging">
                                    <Columns>
                                        <asp:TemplateField>
                                            <ItemTemplate>
                                                <asp:CheckBox ID="cbSelect" runat="server" />
                                                <asp:HiddenField ID="hfFullPath" runat="server" />
                                            </ItemTemplate>
                                        </asp:TemplateField>
                                        <asp:TemplateField>
                                            <ItemTemplate>
                                                <asp:ImageButton ID="imgIcon" runat="server" CommandName="Select" AlternateText="Open" />
                                            </ItemTemplate>
                                        </asp:TemplateField>
                                        <asp:TemplateField>
                                            <ItemTemplate>
                                                <asp:Image ID="imgLock" runat="server" Visible="false" AlternateText="Locked" />
                                            </ItemTemplate>
                                        </asp:TemplateField>
                                        <asp:BoundField DataField="Name" HeaderText="Name" HtmlEncode="False" />
                                        <asp:BoundField DataField="Size" HeaderText="Size" />
                                    </Columns>
                                </asp:GridView>
                            </asp:Panel></td>
                        </tr>
                    </table>
                    <asp:ImageButton ID="ibtnLock" runat="server" ImageUrl="~/Images/lock.gif" AlternateText="Lock" OnClick="ibtnLock_Click" />
                    <asp:LinkButton ID="lbLock" runat="server" Text="Lock" OnClick="lbLock_Click" />
                    <asp:ImageButton ID="ibtnUnlock" runat="server" ImageUrl="~/Images/unlock.gif" AlternateText="Unlock" OnClick="ibtnUnlock_Click" />
                    <asp:LinkButton ID="lbUnlock" runat="server" Text="Unlock" OnClick="lbUnlock_Click" />
                    <asp:ImageButton ID="ibtnRefreshFileBrowser" runat="server" ImageUrl="~/Images/refresh.gif" AlternateText="Refresh" OnClick="ibtnRefreshFileBrowser_Click" />
                    <asp:LinkButton ID="lbRefresh" runat="server" Text="Refresh" OnClick="lbRefresh_Click" />
                    <asp:ImageButton ID="ibtnCloseFileBrowser" runat="server" ImageUrl="~/Images/close.gif" AlternateText="Close" OnClick="ibtnCloseFileBrowser_Click" />
                    <asp:LinkButton ID="lbClose" runat="server" Text="Close" OnClick="lbClose_Click" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
