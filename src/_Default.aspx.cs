/*
 * Runs the signed-in user's folder page. Page_Load runs on every request: it creates an
 * Impersonator for the operation account, sets which controls are visible and rebuilds the owner
 * list, and on first load it also runs the license-count and folder checks. The folder grid gets
 * its data through odsFolders from Global.FolderManager, and one form both adds and edits folders,
 * switched by btnAddUpdateFolder's CommandName. Browsing fills a tree whose node values are full
 * directory paths, and the file grid is always bound from the selected node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Drawing;
using System.Web.Configuration;
using Image = System.Web.UI.WebControls.Image;

namespace FTP2Web
{
    public class _Default : System.Web.UI.Page
    {
        #region Members

        /// <summary>
        /// Cell indexes into gvFolders rows; they must match the column order declared in the
        /// markup, since cells and their controls are reached by position.
        /// </summary>
        private const int ciFolderDelete = 0;
        private const int ciFolderEdit = 1;
        private const int ciFolderName = 2;
        private const int ciFolderDescription = 3;
        private const int ciFolderOwner = 4;
        private const int ciFolderBrowse = 5;
        private const int ciFolderOpen = 6;

        /// <summary>
        /// Cell indexes into gvFileList rows, used for padding, for reading the clicked item's name
        /// and for writing the parent-directory caption.
        /// </summary>
        private const int ciFileBrowserName = 3;
        private const int ciFileBrowserSize = 4;

        /// <summary>
        /// Caption written into the parent-directory row; gvFileList_SelectedIndexChanging compares
        /// the clicked cell text against this exact value to decide whether to move up a level.
        /// </summary>
        private const string parentDirStub = "[..]";

        /// <summary>
        /// Set in Page_Load when an operation account is configured and disposed in Page_Unload. It
        /// stays null if construction threw, and Page_PreRender reads that null to keep the error
        /// panel visible.
        /// </summary>
        private Impersonator impersonator;

        /// <summary>
        /// Owner value posted back from ddlAvailableOwners, captured before the list is rebuilt;
        /// the add and update handlers read this field rather than the dropdown.
        /// </summary>
        private string selectedOwner;

        protected HtmlForm formMain;
        protected ScriptManager scriptManager;
        protected Image imgWelcome;
        protected Label lblWelcome;
        protected Image imgAdminPanel;
        protected Label lblPanelCaption;
        protected LinkButton lbSwitchPanel;
        protected Image imgLogout;
        protected LinkButton lbLogout;
        protected Panel pnError;
        protected Label lblError;
        protected UpdatePanel upFolders;
        protected ObjectDataSource odsFolders;
        protected Panel pnFolders;
        protected GridView gvFolders;
        protected Panel pnToggleAddFolder;
        protected Image imgNewFolder;
        protected LinkButton lbNewFolder;
        protected UpdateProgress uprgFolders;
        protected Panel pnAddFolder;
        protected TextBox txtNewFolderName;
        protected RequiredFieldValidator rfvNewFolderName;
        protected RegularExpressionValidator revNewFolderName;
        protected CustomValidator cvNewFolderName;
        protected TextBox txtNewFolderDescription;
        protected DropDownList ddlAvailableOwners;
        protected CheckBox cbAllowRead;
        protected CheckBox cbAllowWrite;
        protected CheckBox cbConcealFtpName;
        protected Button btnAddUpdateFolder;
        protected Button btnEditFolderCancel;
        protected ValidationSummary vsNewFolder;
        protected Panel pnFileBrowser;
        protected Panel pnTree;
        protected TreeView tvFileList;
        protected Panel pnList;
        protected GridView gvFileList;
        protected ImageButton ibtnLock;
        protected LinkButton lbLock;
        protected ImageButton ibtnUnlock;
        protected LinkButton lbUnlock;
        protected ImageButton ibtnRefreshFileBrowser;
        protected LinkButton lbRefresh;
        protected ImageButton ibtnCloseFileBrowser;
        protected LinkButton lbClose;

        /// <summary>
        /// Drops a domain prefix, so "CORP\bob" yields "bob" and "bob" stays "bob"; only the part
        /// after the first backslash is kept.
        /// </summary>
        private string CurrentUserName
        {
            get
            {
                return User.Identity.Name.Contains("\\") ? User.Identity.Name.Split('\\')[1] : User.Identity.Name;
            }
        }

        #endregion
                
        #region Events...

        /// <summary>
        /// Page_Load runs before any postback event handler, so every handler can rely on the
        /// visibility settings, the rebuilt owner list and selectedOwner set here.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Impersonator is constructed with a null second argument. A failure is reported
            // through lblError instead of stopping the page, with the message HTML-encoded.
            if (Global.IsOperationAccountDefined)
            {
                try
                {
                    impersonator = new Impersonator(Global.OperationUser, null, Global.OperationPassword);
                }
                catch (Exception ex)
                {
                    lblError.Text = String.Format("Unable to use the operation account: {0}. Please contact the administrator.",
                        HttpUtility.HtmlEncode(ex.Message));
                }

            }

            // In Forms mode, a user found by AdminManager is sent to the admin panel. The first
            // file-list column is hidden in Forms mode, and the lock controls below show only
            // under Windows authentication.
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                if (Global.AdminManager.GetAdmin(CurrentUserName) != null)
                {
                    Response.Redirect("AdminPanel.aspx", true);
                }
                lbSwitchPanel.Visible = (Global.AdminManager.GetAdmin(CurrentUserName) != null);
                gvFileList.Columns[0].Visible = false;
            }
            else
            {
                lbSwitchPanel.Visible = Global.IsCurrentUserAdmin;
            }

            gvFolders.Columns[ciFolderBrowse].Visible = Global.EnableFolderBrowser;

            lbLock.Visible = lbUnlock.Visible = ibtnLock.Visible = ibtnUnlock.Visible =
                (Global.AuthenticationMode == AuthenticationMode.Windows);

            imgNewFolder.Visible = lbNewFolder.Visible = Global.AllowCreateFolders;

            //Preserve selected in add container dropdown item value.
            selectedOwner = ddlAvailableOwners.SelectedValue;

            // The owner list is rebuilt on every request: the user's own name, then each
            // comma-separated group. Groups "sales,ops" give items user, sales, ops.
            ddlAvailableOwners.Items.Clear();
            ddlAvailableOwners.Items.Add(CurrentUserName);

            // A user with no account record is redirected to the access-denied error page, and the
            // redirect ends the response.
            UserAccount user = Global.AccountManager.GetUser(CurrentUserName);

            if (user == null)
            {
                Response.Redirect("Error.aspx?cause=denyaccess", true);
            }

            if (user != null && !string.IsNullOrEmpty(user.Groups))
            {
                foreach (string group in user.Groups.Split(','))
                {
                    ddlAvailableOwners.Items.Add(group);
                }
            }
            // Restores the earlier choice. If that value is no longer offered, FindByValue returns
            // null, IndexOf gives -1 and the selection is cleared.
            ddlAvailableOwners.SelectedIndex = ddlAvailableOwners.Items.IndexOf(ddlAvailableOwners.Items.FindByValue(selectedOwner));
            
            if (!IsPostBack)
            {

                if (string.IsNullOrEmpty(Global.Metadata))
                {
                    ScriptManager.RegisterStartupScript(this, GetType(),
                       "showTrialAlert", "alert('This is an unregistered 30-day evaluation copy of the product.');", true);
                }
                else
                {
                    // The fifth colon-separated field is the session limit, with "-1" meaning no
                    // limit (int.MaxValue). For example, a limit of "25" with a SessionCount of 26
                    // shows the alert, while 25 does not.
                    string[] metadata = Global.Metadata.Split(':');

                    if (Application["SessionCount"] != null)
                    {
                        int sessionCount = (int)Application["SessionCount"];
                        int licenseToken = metadata[4] != "-1" ? int.Parse(metadata[4]) : int.MaxValue;

                        if (sessionCount > licenseToken)
                        {
                            ScriptManager.RegisterStartupScript(this, GetType(),
                                "showUserCountAlert", "alert('The number of users allowable under your license is " +
                                "exceeded. You should update your license that application could accept more users.');", true);
                        }
                    }
                }

                // Per-user folder creation and client-address registration run only on the first,
                // non-postback load.
                CheckFolders();

                if (Global.DemoMode)
                {
                    DemoInit();
                }

            }

            // Appends the user's name in bold to whatever text the label already holds.
            lblWelcome.Text += string.Format("<b>{0}!</b>", CurrentUserName);

        }

        /// <summary>
        /// Ends the Impersonator's lifetime at the end of the page cycle, so it spans every event
        /// handler and rendering.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            if (impersonator != null)
            {
                impersonator.Dispose();
            }
        }

        /// <summary>
        /// Handles only non-postback errors: it stores the innermost exception in Session for
        /// Error.aspx and redirects there.
        /// </summary>
        public void Page_Error(Object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                Exception exc = Server.GetLastError().GetBaseException();
                Session["Page_Error"] = exc;
                Response.Redirect("Error.aspx");
            }
        }

       /// <summary>
       /// Builds the error markup returned to the client for a failed partial postback. Every
       /// exception part is HTML-encoded before it is inserted into the templates.
       /// </summary>
       protected void scriptManager_AsyncPostBackError(object sender, AsyncPostBackErrorEventArgs e)
        {
            StringBuilder detailsBuilder = new StringBuilder();

            // Format string filled with type, message, target site and stack trace, in that order
            // ({0}..{3}).
            detailsBuilder.Append("<b>Type: </b>{0}<br><b>Message: </b>{1}<br><b>Target site: </b>{2}<br><b>Stack trace: </b><br>{3}");
            detailsBuilder.Append("<br><a href='#' onclick=\"document.getElementById('pnError').style.display = 'none';\">Close</a>");

            // Reports the inner exception when there is one, because the outer one is often only a
            // wrapper.
            Exception exc = e.Exception.InnerException != null ? e.Exception.InnerException : e.Exception;

            string errorTemplate = "<br><b><span style='color:#800000;'>{0}</span></b>&nbsp;" +
                "<a id='aDetails' href='#' onclick=\"document.getElementById('divDetails').style.display = 'block';\">Details</a>" +
                "<div id='divDetails' style='display:none'>{1}</div>";

            // Stack frames separated by "\r\n   at" become separate lines by being turned into
            // "<br>at".
            string errDetails = string.Format(detailsBuilder.ToString(), HttpUtility.HtmlEncode(exc.GetType().ToString()),
                HttpUtility.HtmlEncode(exc.Message), HttpUtility.HtmlEncode(Convert.ToString(exc.TargetSite)),
                HttpUtility.HtmlEncode(exc.StackTrace).Replace("\r\n   at", "<br>at"));

            // The template puts the encoded message in red, followed by a Details link that shows
            // the hidden divDetails block.
            scriptManager.AsyncPostBackErrorMessage = string.Format(errorTemplate, HttpUtility.HtmlEncode(exc.Message), errDetails);

            // Appends a SOAP serialization of the exception to exceptions.xml in the application
            // root, creating the file if it does not exist. Any logging failure is swallowed so it
            // cannot replace the error being reported.
            try
            {
                using (FileStream fs = new FileStream(Path.Combine(Server.MapPath("~/"), "exceptions.xml"), FileMode.Append))
                {
                    SoapFormatter formatter = new SoapFormatter();
                    formatter.Serialize(fs, exc);
                }
            }
            catch { }
        }
        
        protected void lbSwitchPanel_Click(object sender, EventArgs e)
        {
            Response.Redirect("AdminPanel.aspx", true);
        }

        /// <summary>
        /// Forms mode signs out and returns to the login page. Otherwise the page asks the browser
        /// to clear cached credentials, abandons the session and redirects to Logout.aspx.
        /// </summary>
        protected void lbLogout_Click(object sender, EventArgs e)
        {
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                FormsAuthentication.SignOut();
                FormsAuthentication.RedirectToLoginPage();
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "logOut", "document.execCommand('ClearAuthenticationCache', false);", true);
                Session.Abandon();
                this.Context.Response.StatusCode = 401;
                Response.Redirect("Logout.aspx");
            }
        }

        #region Folders

        /// <summary>
        /// Switches the shared add/edit form into add mode; the conceal option and the owner choice
        /// are available only when adding.
        /// </summary>
        protected void lbNewFolder_Click(object sender, EventArgs e)
        {
            btnAddUpdateFolder.CommandName = "Add";
            btnAddUpdateFolder.Text = "Add";

            cbConcealFtpName.Visible = true;
            ddlAvailableOwners.Enabled = true;

            pnAddFolder.Visible = true;
        }
        
        /// <summary>
        /// Supplies the shared FolderManager instance as the data source object instead of letting
        /// ObjectDataSource construct one.
        /// </summary>
        protected void odsFolders_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = Global.FolderManager;
        }

        /// <summary>
        /// Passes the user's name and comma-separated groups to the select method; a missing
        /// account sends an empty group string.
        /// </summary>
        protected void odsFolders_Selecting(
           object sender, System.Web.UI.WebControls.ObjectDataSourceSelectingEventArgs e)
        {
            e.InputParameters.Add("ownerName", CurrentUserName);
            UserAccount user = Global.AccountManager.GetUser(CurrentUserName);
            if (user != null)
                e.InputParameters.Add("ownerGroups", user.Groups);
            else
                e.InputParameters.Add("ownerGroups", string.Empty);
        }

        /// <summary>
        /// Validates only the "NewFolder" group. When conceal is checked, the stored FTP name is a
        /// fresh GUID; otherwise it is null.
        /// </summary>
        protected void btnAddUpdateFolder_Click(object sender, EventArgs e)
        {
            Page.Validate("NewFolder");
            if (!Page.IsValid) 
                return;

            string ftpName = cbConcealFtpName.Checked ? Guid.NewGuid().ToString() : null;

            switch (btnAddUpdateFolder.CommandName)
            {
                case "Add":
                    // The new folder gets id 0 and records Global.CurrentUserName as its creator;
                    // the owner comes from selectedOwner, captured in Page_Load.
                    Global.FolderManager.AddFolder(new FtpFolder(0, txtNewFolderName.Text, txtNewFolderDescription.Text,
                      selectedOwner, ftpName, string.Empty, Global.CurrentUserName, cbAllowRead.Checked, cbAllowWrite.Checked));
                    break;
                case "Update":
                    // Updates by the selected grid row's key, passing a null creator.
                    Global.FolderManager.UpdateFolder(new FtpFolder((int)gvFolders.SelectedDataKey.Value, txtNewFolderName.Text,
                        txtNewFolderDescription.Text, selectedOwner, ftpName, string.Empty, null, cbAllowRead.Checked, cbAllowWrite.Checked));
                    break;
            }

            // Clearing the selection and rebinding makes the grid show the change and returns the
            // form to a neutral state.
            gvFolders.SelectedIndex = -1;
            gvFolders.DataBind();

            pnAddFolder.Visible = false;
        }

        protected void btnEditFolderCancel_Click(object sender, EventArgs e)
        {
            gvFolders.SelectedIndex = -1;
            pnAddFolder.Visible = false;
        }

        /// <summary>
        /// In add mode, a name is valid only if no folder with it exists. In update mode, keeping
        /// the selected row's name (compared case-insensitively) is allowed, and any other name
        /// must not exist. With no selected row in update mode, IsValid keeps its default.
        /// </summary>
        protected void cvNewFolderName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            bool exists = Global.FolderManager.GetFolder(args.Value) != null;
            if (string.Compare(btnAddUpdateFolder.CommandName, "Add", true) == 0)
            {
                args.IsValid = !exists;
            }
            else
            {
                if (gvFolders.SelectedRow != null)
                {
                    string oldValue = gvFolders.SelectedRow.Cells[ciFolderName].Text;
                    if (string.Compare(args.Value, oldValue, true) == 0)
                        args.IsValid = true;
                    else
                        args.IsValid = !exists;
                }

            }
        }

        /// <summary>
        /// Attaches a confirmation prompt to the Delete button when each row is created, so
        /// postbacks that rebuild rows from view state also get it.
        /// </summary>
        protected void gvFolders_RowCreated(object sender, GridViewRowEventArgs e)
        {
            foreach (Control c in e.Row.Cells[ciFolderDelete].Controls)
            {
                IButtonControl button = c as IButtonControl;
                if (button != null && button.CommandName == "Delete")
                {
                    (c as WebControl).Attributes.Add("onclick", "if (!confirm('Are you sure you want to delete this folder?')) return false;");
                }
            }
        }

        /// <summary>
        /// Disables editing and deleting for folders created by someone other than the current user
        /// (compared case-insensitively). It relies on each button being the first control in its
        /// cell.
        /// </summary>
        protected void gvFolders_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                FtpFolder folder = e.Row.DataItem as FtpFolder;
                if (folder == null)
                    return;

                if (string.Compare(folder.CreatorName, Global.CurrentUserName, true) != 0)
                {
                    LinkButton button = (LinkButton)e.Row.Cells[ciFolderDelete].Controls[0];
                    button.Enabled = false;
                    // Returning false on the client stops the disabled link from posting back.
                    button.Attributes.Add("onclick", "return false;");
                    button.Text = "<img src='Images/deletedisabled.gif' border='0' />";
                    button.Style.Add("cursor", "default");

                    ImageButton iButton = (ImageButton)e.Row.Cells[ciFolderEdit].Controls[0];
                    iButton.Enabled = false;
                    iButton.ImageUrl = "~/Images/foldereditdisabled.gif";
                    iButton.Style.Add("cursor", "default");
                }

                HyperLink hl = e.Row.FindControl("hlOpenFolder") as HyperLink;
                if (hl == null)
                    return;

                // The open link's target comes from the folder itself.
                hl.NavigateUrl = folder.GetUrl();
            }

        }

        /// <summary>
        /// OpenFolder needs no server work because the row's hyperlink already points at the
        /// folder.
        /// </summary>
        protected void gvFolders_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "OpenFolder")
            {
                return;
            }
            else if (e.CommandName == "BrowseFolder")
            {
                pnFileBrowser.Visible = true;
                int folderId = int.Parse(e.CommandArgument.ToString());
                FtpFolder folder = Global.FolderManager.GetFolder(folderId);

                string folderPath;

                // With no Location, the path is DataStoreRoot\Owner\Name; for example "D:\Data",
                // "team" and "docs" give "D:\Data\team\docs". Otherwise the "%username%" token is
                // replaced with the current user's name, so "D:\Homes\%username%" becomes
                // "D:\Homes\bob". Contains and Replace are ordinal, so only that exact casing
                // matches.
                if (string.IsNullOrEmpty(folder.Location))
                {
                    string dirPath = Path.Combine(Global.DataStoreRoot, folder.OwnerName);
                    folderPath = Path.Combine(dirPath, folder.Name);
                }
                else
                {
                    folderPath = folder.Location.Contains("%username%") ? 
                        folder.Location.Replace("%username%", Global.CurrentUserName) : folder.Location;
                }

                RefreshTree(folderPath);
            }
        }

        /// <summary>
        /// Loads the selected row into the shared form and switches it to update mode. Name,
        /// description and owner are read from the row's cells; the description cell holds
        /// HTML-encoded text and is decoded.
        /// </summary>
        protected void gvFolders_SelectedIndexChanged(object sender, EventArgs e)
        {
            FtpFolder folder = Global.FolderManager.GetFolder((int)gvFolders.SelectedDataKey.Value);

            txtNewFolderName.Text = gvFolders.SelectedRow.Cells[ciFolderName].Text;
            txtNewFolderDescription.Text = Server.HtmlDecode(gvFolders.SelectedRow.Cells[ciFolderDescription].Text);
            ddlAvailableOwners.Text = gvFolders.SelectedRow.Cells[ciFolderOwner].Text;

            // The uniqueness check for the name runs on the server in edit mode, where it needs
            // the selected row.
            cvNewFolderName.EnableClientScript = false;
            btnAddUpdateFolder.CommandName = "Update";
            btnAddUpdateFolder.Text = "Update";

            cbConcealFtpName.Visible = false;
            ddlAvailableOwners.Enabled = false;

            cbAllowRead.Checked = folder.AllowRead;
            cbAllowWrite.Checked = folder.AllowWrite;

            pnAddFolder.Visible = true;
        }

        #endregion

        #region Filebrowser

        /// <summary>
        /// Padding is added to every row type, including header and footer; the remaining styling
        /// applies only to data rows.
        /// </summary>
        protected void gvFileList_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            e.Row.Cells[ciFileBrowserName].Attributes.Add("style", "padding-right: 10px;");
            e.Row.Cells[ciFileBrowserSize].Attributes.Add("style", "padding-right: 10px;");

            switch(e.Row.RowType)
            {
                case DataControlRowType.DataRow:
                {
                    FileSystemItem item = (FileSystemItem)e.Row.DataItem;

                    if (item.Type == FileSystemType.ParentDirectory)
                    {
                        // The parent-directory row is hidden when the selected tree node is the
                        // root, so browsing cannot go above the folder.
                        if (tvFileList.SelectedNode.Parent == null)
                        {
                            e.Row.Visible = false;
                            return;
                        }

                        e.Row.Cells[ciFileBrowserName].Text = parentDirStub;
                        Image upIcon = (Image)e.Row.FindControl("imgIcon");
                        upIcon.ImageUrl = "~/Images/up.gif";
    
                        ((CheckBox)e.Row.FindControl("cbSelect")).Attributes.Add("onclick", 
                            "selectCheckBoxes('" + gvFileList.ClientID + "' , '" + ((CheckBox)e.Row.FindControl("cbSelect")).ClientID + "')");
                    }
                    else
                    {
                        // Lock status sets the row colour and icon. For inherited locks and locks
                        // held by others, the selection checkbox is disabled so those rows cannot
                        // be locked or unlocked here.
                        switch (item.GetLockStatus())
                        {
                            case LockStatus.NotLocked:
                                e.Row.ForeColor = Color.Black;
                                break;
                            case LockStatus.Locked:
                                e.Row.ForeColor = Color.Red;
                                Image lockIcon = (Image)e.Row.FindControl("imgLock");
                                lockIcon.ImageUrl = "~/Images/lock.gif";
                                lockIcon.Visible = true;
                                break;
                            case LockStatus.LockedInherited:
                                e.Row.ForeColor = Color.Red;
                                Image inheritedLockIcon = (Image)e.Row.FindControl("imgLock");
                                inheritedLockIcon.ImageUrl = "~/Images/lockdisabled.gif";
                                inheritedLockIcon.Visible = true;
                                ((CheckBox)e.Row.FindControl("cbSelect")).Enabled = false;
                                break;
                            case LockStatus.LockedOther:
                                e.Row.ForeColor = Color.Gray;
                                Image otherLockIcon = (Image)e.Row.FindControl("imgLock");
                                otherLockIcon.ImageUrl = "~/Images/lockdisabled.gif";
                                otherLockIcon.Visible = true;
                                ((CheckBox)e.Row.FindControl("cbSelect")).Enabled = false;
                                break;
                        }

                        // The hidden field holds the item's full path, which the lock and unlock
                        // handlers read back on postback.
                        Image icon = (Image)e.Row.FindControl("imgIcon");
                        icon.ImageUrl = item.Type == FileSystemType.Directory ? "~/Images/folder.gif" : "~/Images/noicon.gif";
                        ((HiddenField)e.Row.FindControl("hfFullPath")).Value = item.FullName;
                    }

                    // For ordinary items, clicking any cell except the first posts a
                    // "Select$rowIndex" command, which raises SelectedIndexChanging.
                    if (item.Type != FileSystemType.ParentDirectory)
                    {
                        for (int i = 1; i < e.Row.Cells.Count; i++)
                        {
                            e.Row.Cells[i].Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(sender as Control,
                                "Select$" + e.Row.RowIndex.ToString()));
                            e.Row.Cells[i].Attributes.Add("style", "cursor: pointer;");
                        }
                    }

                    break;
                }
            }

        }

        /// <summary>
        /// Handles a row click as navigation rather than selection. "[..]" moves to the parent
        /// node, and any other name moves to the child node with that text. The selection is then
        /// cancelled and the file list is rebound from the new node.
        /// </summary>
        protected void gvFileList_SelectedIndexChanging(object sender, GridViewSelectEventArgs e)
        {

            string filename = gvFileList.Rows[e.NewSelectedIndex].Cells[ciFileBrowserName].Text;
            
            // Fills the children directly when none are loaded yet, because populate-on-demand
            // runs only when a node is expanded; without this, the child lookup would find
            // nothing.
            if (tvFileList.SelectedNode.ChildNodes.Count == 0)
            {
                tvFileList_TreeNodePopulate(tvFileList, new TreeNodeEventArgs(tvFileList.SelectedNode));
            }

            tvFileList.SelectedNode.Expand();
            
            TreeNode node;
 
            if(filename == parentDirStub)
            {
                node = tvFileList.SelectedNode.Parent;
            }
            else
            {
                node = GetChildTreeNode(tvFileList.SelectedNode, filename);
            }

            // If no matching node is found, the method returns without cancelling, so the grid's
            // own selection goes ahead.
            if (node == null)
                return;
 
            node.Select();
            node.Expand();
            BindFileList(tvFileList.SelectedNode.Value);
            e.Cancel = true;
        }

        /// <summary>
        /// Each subdirectory becomes a child node whose value is its full path and whose own
        /// children load on demand. If the listing throws (for example, access denied), a single
        /// placeholder node is added instead.
        /// </summary>
        protected void tvFileList_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            DirectoryInfo info = new DirectoryInfo(e.Node.Value);

            try
            {
                foreach (DirectoryInfo dir in info.GetDirectories())
                {
                    TreeNode node = new TreeNode(dir.Name, dir.FullName);
                    node.PopulateOnDemand = true;
                    e.Node.ChildNodes.Add(node);
                }
            }
            catch(Exception) 
            {
                TreeNode node = new TreeNode(Server.HtmlEncode("<Unavailable node>"));
                e.Node.ChildNodes.Add(node);
            }
        }

        protected void tvFileList_SelectedNodeChanged(object sender, EventArgs e)
        {
            BindFileList(tvFileList.SelectedNode.Value);
        }

        protected void ibtnCloseFileBrowser_Click(object sender, ImageClickEventArgs e)
        {
            pnFileBrowser.Visible = false;
        }

        /// <summary>
        /// Rebuilds the tree from the root node's path, which discards expanded state and returns
        /// to the root listing.
        /// </summary>
        protected void ibtnRefreshFileBrowser_Click(object sender, ImageClickEventArgs e)
        {
            RefreshTree(tvFileList.Nodes[0].Value);
        }

        /// <summary>
        /// Locks each checked row whose hidden path resolves inside the browsed root, then rebinds
        /// so the new lock state shows. The first row is treated as the parent-directory entry and
        /// skipped.
        /// </summary>
        protected void ibtnLock_Click(object sender, ImageClickEventArgs e)
        {
            foreach (GridViewRow row in gvFileList.Rows)
            {
                if (row.RowIndex == 0) //Skip "UP" record
                    continue;

                if (((CheckBox)row.FindControl("cbSelect")).Checked && IsInBrowsedFolder(((HiddenField)row.FindControl("hfFullPath")).Value))
                {
                    FileSystemItem item = new FileSystemItem(((HiddenField)row.FindControl("hfFullPath")).Value);
                    item.Lock();
                }
            }
            BindFileList(tvFileList.SelectedNode.Value);
        }

        /// <summary>
        /// Mirrors ibtnLock_Click, releasing locks on the same kind of checked, in-folder rows.
        /// </summary>
        protected void ibtnUnlock_Click(object sender, ImageClickEventArgs e)
        {
            foreach (GridViewRow row in gvFileList.Rows)
            {
                if (row.RowIndex == 0)
                    continue;

                if (((CheckBox)row.FindControl("cbSelect")).Checked && IsInBrowsedFolder(((HiddenField)row.FindControl("hfFullPath")).Value))
                {
                    FileSystemItem item = new FileSystemItem(((HiddenField)row.FindControl("hfFullPath")).Value);
                    item.Unlock();
                }
            }
            BindFileList(tvFileList.SelectedNode.Value);
        }

        /// <summary>
        /// The link buttons reuse the image-button handlers with null arguments; those handlers do
        /// not read their arguments.
        /// </summary>
        protected void lbClose_Click(object sender, EventArgs e)
        {
            ibtnCloseFileBrowser_Click(null, null);
        }

        protected void lbRefresh_Click(object sender, EventArgs e)
        {
            ibtnRefreshFileBrowser_Click(null, null);
        }

        protected void lbLock_Click(object sender, EventArgs e)
        {
            ibtnLock_Click(null, null);
        }

        protected void lbUnlock_Click(object sender, EventArgs e)
        {
            ibtnUnlock_Click(null, null);
        }
        
        #endregion

        
        #endregion

        /// <summary>
        /// The file grid is always bound from a directory path, normally the selected tree node's
        /// value.
        /// </summary>
        private void BindFileList(string filePath)
        {
            gvFileList.DataSource = FileSystemManager.GetItems(filePath);
            gvFileList.DataBind();
        }

        /// <summary>
        /// Resets the browser to one root node captioned with the last path segment and holding the
        /// full path as its value. It is selected before binding because BindFileList and the row
        /// binding read SelectedNode.
        /// </summary>
        private void RefreshTree(string folderDirectory)
        {
            tvFileList.Nodes.Clear();
            TreeNode node = new TreeNode(Path.GetFileName(folderDirectory), folderDirectory);
            node.PopulateOnDemand = true;
            tvFileList.Nodes.Add(node);
            node.Select();
            BindFileList(tvFileList.SelectedNode.Value);
            node.Expand();
        }
       
        /// <summary>
        /// For each folder visible to the user or the user's groups, creates the directory when the
        /// location is per-user, and registers the client's address with the folder.
        /// </summary>
        private void CheckFolders()
        {
            UserAccount user = Global.AccountManager.GetUser(Global.CurrentUserName);

            if (user == null)
                return;

            List<FtpFolder> folders = Global.FolderManager.GetFolders(user.Name, user.Groups);

            foreach (FtpFolder folder in folders)
            {
                if (folder.Location.Contains("%username%"))
                {
                    folder.CreateFtpDirectory();
                }
                folder.AddAllowedAddress(Request.UserHostAddress);
            }
        }
        
        private void DemoInit()
        {
            lblError.Text = "This is a demo version of the FTP2Web application, therefore some parameters are " + 
                "predefined and some features are disabled. Full version has no such limitations.";
        }

        #region Utils...
        /// <summary>
        /// Checks that a path lies inside the folder that the file browser shows
        /// </summary>
        private bool IsInBrowsedFolder(string path)
        {
            // Appending a separator stops a sibling prefix from matching: with root
            // "D:\Data\docs", "D:\Data\docs2\a.txt" is rejected. GetFullPath resolves "..", so
            // "D:\Data\docs\..\x" is rejected too; the comparison is case-sensitive.
            string folder = Path.GetFullPath(tvFileList.Nodes[0].Value).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the first child whose caption matches case-insensitively, or null if there is
        /// none.
        /// </summary>
        private TreeNode GetChildTreeNode(TreeNode node, string text)
        {
            foreach (TreeNode n in node.ChildNodes)
            {
                if (string.Compare(n.Text, text, true) == 0)
                {
                    return n;
                }
            }
            return null;
        }

        #endregion
      
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the error panel stays visible in demo mode, or when
        /// an operation account is configured but the Impersonator could not be created; otherwise
        /// it is hidden.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            if (Global.DemoMode || impersonator == null && Global.IsOperationAccountDefined)
            {
                pnError.Attributes.Add("style", "padding: 3px");
                return;
            }

            pnError.Attributes.Add("style", "display:none; padding: 3px");
        }
    }
}
