/*
 * Serves an administration page that manages administrators, users, groups and shared folders, and
 * edits the application's web.config settings and registration data. Every request rebuilds the
 * folder-owner list in Page_Init. Page_Load then checks the caller's rights, records the ticked
 * group and user boxes, picks the Forms or Windows data sources and binds the grids before any
 * click handler runs. Each add/edit form is a single panel reused for both actions, with the Add
 * or Update mode carried in its submit button's CommandName and set by the New links or the grids'
 * SelectedIndexChanged handlers. Handlers rerun their validation group on the server, call the
 * shared managers on Global, rebind dependent grids and refresh their update panels.
 * Page_PreRender finally emits the error panel state and the client scripts.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.IO;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Soap;

namespace FTP2Web
{
    /// <summary>
    /// Relies on Global for configuration and for the account, admin and folder managers, and on
    /// the session key "ShowPasswords" for the plain-text password toggle that several handlers
    /// share.
    /// </summary>
    public class AdminPanel : System.Web.UI.Page
    {
        #region Private Members
        /// <summary>
        /// Placeholder shown in password cells and prefilled into password boxes. The Update
        /// branches compare the posted text against it to tell an untouched password from a newly
        /// typed one.
        /// </summary>
        private const string passwordStub = "************";
        /// <summary>
        /// Cell indexes within grid rows. Column 0 holds the command buttons in every grid, which
        /// is why the RowCreated handlers of all four grids find the delete button through
        /// ciAdminDelete.
        /// </summary>
        private const int ciAdminDelete = 0;
        private const int ciAdminName = 2;
        private const int ciAdminPassword = 3;
        private const int ciGroupName = 2;
        private const int ciGroupUsers = 3;
        private const int ciGroupDescription = 4;
        private const int ciUserName = 2;
        private const int ciUserPassword = 3;
        private const int ciUserGroups = 4;
        private const int ciFolderName = 2;
        private const int ciFolderDescription = 3;
        private const int ciFolderOwner = 4;
        private const int ciFolderOpen = 5;
        /// <summary>
        /// Values of the ticked boxes in cblAvailableGroups and cblAvailableUsers. Page_Load
        /// captures them before those lists are rebound, and the user and group Add/Update handlers
        /// consume them.
        /// </summary>
        private List<string> groupsList = new List<string>();
        private List<string> usersList = new List<string>();
        /// <summary>
        /// Created in Page_Load when an operation account is configured, replaced by
        /// btnSaveSettings_Click, and disposed in Page_Unload at the end of each request.
        /// </summary>
        private Impersonator impersonator;
        /// <summary>
        /// Owner chosen in ddlAvailableOwners, read in Page_Load after Page_Init has rebuilt and
        /// restored the list. btnAddUpdateFolder_Click uses it as the folder's owner.
        /// </summary>
        private string selectedOwner;
        /// <summary>
        /// Set by Page_Load and CheckConfiguration when a problem is found. Outside demo mode,
        /// Page_PreRender turns it into the error panel's display style.
        /// </summary>
        private bool showErrorPanel;
        #endregion

        #region Controls
        protected HtmlForm formAdminPanel;
        protected ScriptManager scriptManager;
        protected System.Web.UI.WebControls.Image imgWelcome;
        protected Label lblWelcome;
        protected System.Web.UI.WebControls.Image imgAdminPanel;
        protected Label lblPanelCaption;
        protected LinkButton lbSwitchPanel;
        protected System.Web.UI.WebControls.Image imgLogout;
        protected LinkButton lbLogout;
        protected Panel pnError;
        protected Label lblError;
        protected System.Web.UI.WebControls.Image imgAccountsView;
        protected System.Web.UI.WebControls.Image imgFoldersView;
        protected System.Web.UI.WebControls.Image imgSettingsView;
        protected System.Web.UI.WebControls.Image imgLicenseView;
        protected Panel pnAccountsView;
        protected UpdatePanel upAdmins;
        protected ObjectDataSource odsAdmins;
        protected Panel pnAdmins;
        protected GridView gvAdmins;
        protected Panel pnToggleAddAdmin;
        protected System.Web.UI.WebControls.Image imgNewAdmin;
        protected LinkButton lbNewAdmin;
        protected UpdateProgress uprgAdmins;
        protected Panel pnAddAdmin;
        protected TextBox txtNewAdminName;
        protected RequiredFieldValidator rfvNewAdminName;
        protected RegularExpressionValidator revNewAdminName;
        protected CustomValidator cvNewAdminName;
        protected TextBox txtNewAdminPassword;
        protected RequiredFieldValidator rfvNewAdminPassword;
        protected RegularExpressionValidator revNewAdminPassword;
        protected TextBox txtNewAdminPasswordConfirm;
        protected RequiredFieldValidator rfvNewAdminPasswordConfirm;
        protected CompareValidator cvAdminPasswordsMatch;
        protected Button btnAddUpdateAdmin;
        protected Button btnEditAdminCancel;
        protected ValidationSummary vsNewAdmin;
        protected UpdatePanel upGroups;
        protected ObjectDataSource odsGroups;
        protected ObjectDataSource odsNTGroups;
        protected Panel pnGroups;
        protected GridView gvGroups;
        protected Panel pnToggleAddGroup;
        protected System.Web.UI.WebControls.Image imgNewGroup;
        protected LinkButton lbNewGroup;
        protected UpdateProgress uprgGroups;
        protected Panel pnAddGroup;
        protected TextBox txtNewGroupName;
        protected RequiredFieldValidator rfvNewGroupName;
        protected RegularExpressionValidator revNewGroupName;
        protected CustomValidator cvNewGroupName;
        protected TextBox txtNewGroupDescription;
        protected Label lblGroupMembers;
        protected CheckBoxList cblAvailableUsers;
        protected Button btnAddUpdateGroup;
        protected Button btnEditGroupCancel;
        protected ValidationSummary vsNewGroup;
        protected UpdatePanel upUsers;
        protected ObjectDataSource odsUsers;
        protected ObjectDataSource odsNTUsers;
        protected Panel pnUsers;
        protected GridView gvUsers;
        protected Panel pnToggleAddUser;
        protected System.Web.UI.WebControls.Image imgNewUser;
        protected LinkButton lbNewUser;
        protected UpdateProgress uprgUsers;
        protected Panel pnAddUser;
        protected TextBox txtNewUserName;
        protected RequiredFieldValidator rfvNewUserName;
        protected RegularExpressionValidator revNewUserName;
        protected CustomValidator cvNewUserName;
        protected TextBox txtNewUserPassword;
        protected RequiredFieldValidator rfvNewUserPassword;
        protected RegularExpressionValidator revNewUserPassword;
        protected Label lblUserPasswordConfirm;
        protected TextBox txtNewUserPasswordConfirm;
        protected RequiredFieldValidator rfvNewUserPasswordConfirm;
        protected CompareValidator cvUserPasswordsMatch;
        protected Label lblGroupMembership;
        protected CheckBoxList cblAvailableGroups;
        protected Button btnAddUpdateUser;
        protected Button btnEditUserCancel;
        protected ValidationSummary vsNewUser;
        protected Panel pnFoldersView;
        protected UpdatePanel upFolders;
        protected ObjectDataSource odsFolders;
        protected Panel pnFolders;
        protected GridView gvFolders;
        protected Panel pnToggleAddFolder;
        protected System.Web.UI.WebControls.Image imgNewFolder;
        protected LinkButton lbNewFolder;
        protected UpdateProgress uprgFolders;
        protected Panel pnAddFolder;
        protected TextBox txtNewFolderName;
        protected RequiredFieldValidator rfvNewFolderName;
        protected RegularExpressionValidator revNewFolderName;
        protected CustomValidator cvNewFolderName;
        protected TextBox txtNewFolderDescription;
        protected DropDownList ddlAvailableOwners;
        protected Panel pnFolderLocation;
        protected RadioButton rbDefaultLocation;
        protected RadioButton rbCustomLocation;
        protected TextBox txtNewFolderLocation;
        protected CustomValidator cvNewFolderLocation;
        protected Label lblDemo;
        protected CheckBox cbAllowRead;
        protected CheckBox cbAllowWrite;
        protected HtmlGenericControl dhbFolderPermissions;
        protected CheckBox cbConcealFtpName;
        protected HtmlGenericControl dhbConcealFtpName;
        protected Button btnAddUpdateFolder;
        protected Button btnEditFolderCancel;
        protected ValidationSummary vsNewFolder;
        protected Panel pnSettingsView;
        protected UpdatePanel upSettings;
        protected Label lblAuthMode;
        protected DropDownList ddlAuthMode;
        protected Panel pnWinAuthSettings;
        protected RadioButton rbLocalComputer;
        protected RadioButton rbActiveDirectory;
        protected TextBox txtDirectoryRoot;
        protected CustomValidator cvDirectoryRoot;
        protected Panel pnUserPermissionSettings;
        protected CheckBox cbAllowRegistration;
        protected CheckBox cbEnableFolderBrowser;
        protected Panel pnDataStorageSettings;
        protected TextBox txtFilesystemRoot;
        protected RequiredFieldValidator rfvFilesystemRoot;
        protected CustomValidator cvFilesystemRoot;
        protected TextBox txtFtpRoot;
        protected RequiredFieldValidator rfvFtpRoot;
        protected CustomValidator cvFtpRoot;
        protected TextBox txtFtpHost;
        protected CheckBox cbAllowCreateFolders;
        protected CheckBox cbDeleteFtpDirectories;
        protected CheckBox cbDeleteFilesystemDirectories;
        protected Panel pnOperationAccount;
        protected TextBox txtOperationAccountName;
        protected RegularExpressionValidator revOperationAccountName;
        protected CustomValidator cvOperationAccountName;
        protected TextBox txtOperationAccountPassword;
        protected RegularExpressionValidator revOperationAccountPassword;
        protected TextBox txtOperationAccountPasswordConfirm;
        protected CompareValidator cvOperationAccountPasswordConfirm;
        protected Label lblAspNetAccount;
        protected Label lblUnableOperationAccount;
        protected ValidationSummary vsSettings;
        protected Button btnSaveSettings;
        protected UpdateProgress uprgSettings;
        protected Panel pnSuccessMessage;
        protected System.Web.UI.WebControls.Image imgSuccessMessage;
        protected Label lblSuccessMessage;
        protected Panel pnLicenseView;
        protected UpdatePanel upLicense;
        protected Label lblLicenseStatus;
        protected Panel pnLicenseInfo;
        protected Label lblProductName;
        protected Label lblProductVersion;
        protected Label lblLicenseCount;
        protected Label lblUserCount;
        protected Panel pnEnterKey;
        protected TextBox txtLicenseKey;
        protected Button btnRegister;
        protected UpdateProgress uprgLicense;
        protected CustomValidator cvRegister;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the operation account's password as entered, or the stored one when the field is left empty for the same account
        /// </summary>
        private string OperationPasswordEntered
        {
            get
            {
                // Example: if the name box still holds the configured operation user and the
                // password box is empty, the stored password is returned. If the name was changed,
                // the empty text is returned instead, so a new account needs a typed password.
                return String.IsNullOrEmpty(txtOperationAccountPassword.Text) && txtOperationAccountName.Text == Global.OperationUser ?
                    Global.OperationPassword : txtOperationAccountPassword.Text;
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Runs on every request and is also called directly by lbNewFolder_Click to refresh the
        /// list. Users are added first and groups after, so a name that exists as both a user and a
        /// group appears twice.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // save in variable selected owner name
            string selectedOwnerName = ddlAvailableOwners.Text;
            // re-get available owners from the account database
            ddlAvailableOwners.Items.Clear();
            List<UserAccount> userAccounts = Global.AccountManager.GetUsers();
            foreach (UserAccount userAccount in userAccounts)
            {
                ddlAvailableOwners.Items.Add(userAccount.Name);
            }
            List<GroupAccount> groupAccounts = Global.AccountManager.GetGroups();
            foreach (GroupAccount groupAccount in groupAccounts)
            {
                ddlAvailableOwners.Items.Add(groupAccount.Name);
            }
            // restore selected owner
            if (!String.IsNullOrEmpty(selectedOwnerName) && ddlAvailableOwners.Items.Contains(new ListItem(selectedOwnerName)))
            {
                // Reselects only a name that is still present. Contains compares text and value,
                // and items added from a plain string carry the name in both, so a new
                // ListItem(name) matches them.
                ddlAvailableOwners.Text = selectedOwnerName;
            }
            // disable the folder add button if there are no users and groups
            btnAddUpdateFolder.Enabled = ddlAvailableOwners.Items.Count != 0;
        }

        /// <summary>
        /// Runs after Page_Init and before the clicked control's handler on every request. The
        /// impersonator, selectedOwner, the captured checkbox lists and the chosen data sources are
        /// therefore ready when the handlers run.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Turns off caching so the browser requests the panel again instead of showing a
            // stored copy of account and settings data.
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // try to create impersonator object
            if (Global.IsOperationAccountDefined)
            {
                try
                {
                    // A failure here is reported in the error panel rather than thrown, so the
                    // page still renders and the Settings tab stays reachable for correcting the
                    // account.
                    impersonator = new Impersonator(Global.OperationUser, null, Global.OperationPassword);
                }
                catch (Exception ex)
                {
                    showErrorPanel = true;
                    lblError.Text = String.Format("<b><span style='color:#800000;'>Unable to use specified operation account for the " +
                        "following reason: {0}. The application cannot normally work. Go to the Settings tab and correct operation account.</span></b>", ex.Message);
                }
            }

            // check whether the process has admin privileges
            if (!Global.IsCurrentProcessAdmin)
            {
                showErrorPanel = true;
                // Major version 6 or above gets the impersonation advice, because FillSettings
                // disables the operation account fields on those systems. Older systems are
                // pointed to the Settings tab.
                string recommendations = Environment.OSVersion.Version.Major >= 6 ? 
                    "You have to set impersonation as described in administrator's guide" :
                    "Go to the Settings tab and correct operation account";
                lblError.Text = String.Format("<b><span style='color:#800000;'>The account under which the application "+
                    "runs has no administrative rights. The application cannot normally work. {0}.</span></b>", recommendations);
                // Disables the admin, group, user and folder grids and their add links.
                // btnSaveSettings_Click re-enables them after a successful save.
                SetEnableState(false);
            }

            // Read after Page_Init has rebuilt the owner list and after posted form data has been
            // applied, so it reflects the owner picked in the form.
            selectedOwner = ddlAvailableOwners.SelectedValue;

            // update selected groups list
            foreach (ListItem item in cblAvailableGroups.Items)
                if (item.Selected)
                    groupsList.Add(item.Value);

            // update selected users list
            foreach (ListItem item in cblAvailableUsers.Items)
                if (item.Selected)
                    usersList.Add(item.Value);

            // select data source driver for NT and forms authentication; check admin privileges
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                // In Forms mode the signed-in name must have a record in the admin store.
                // Response.Redirect ends the response, so nothing after it runs for a non-admin.
                if (Global.AdminManager.GetAdmin(Global.CurrentUserName) == null)
                {
                    Response.Redirect("Default.aspx");
                }
                // The switch link exists only for Windows mode, so it is hidden here.
                lbSwitchPanel.Visible = false;
            }
            else
            {
                // In demo mode a Windows user whose name is exactly "admin" is let in even without
                // admin rights.
                bool isDemoAdmin = Global.DemoMode && Global.CurrentUserName == "admin";
                if (!Global.IsCurrentUserAdmin && !isDemoAdmin)
                {
                    Response.Redirect("Default.aspx");
                }

                // Windows accounts expose no readable password, so the password column is hidden.
                // The grids and checkbox lists switch to the NT data sources, keyed by the
                // account's Path string instead of the integer id used in Forms mode, and the
                // Update handlers cast SelectedDataKey to match.
                gvUsers.Columns[ciUserPassword].Visible = false;
                gvUsers.DataSourceID = "odsNTUsers";
                gvUsers.DataKeyNames = new string[] { "Path" };

                gvGroups.DataSourceID = "odsNTGroups";
                gvGroups.DataKeyNames = new string[] { "Path" };

                cblAvailableGroups.DataSourceID = "odsNTGroups";
                cblAvailableUsers.DataSourceID = "odsNTUsers";
            }
            // The checkbox selections were copied into groupsList and usersList above because
            // these DataBind calls rebuild the list items from their data sources.
            gvGroups.DataBind();
            gvUsers.DataBind();
            cblAvailableGroups.DataBind();
            cblAvailableUsers.DataBind();
            // Each membership caption is shown only when its list has at least one entry.
            lblGroupMembership.Visible = cblAvailableGroups.Items.Count != 0;
            lblGroupMembers.Visible = cblAvailableUsers.Items.Count != 0;

            // initialize welcome text
            lblWelcome.Text += String.Format("<b>{0}!</b>", Global.CurrentUserName);

            // if GET, then load settings and metadata
            if (!IsPostBack)
            {
                // update current settings view
                FillSettings();
                // check configuration and folders
                CheckConfiguration();
                // Runs only on the first GET, like the settings load and configuration check
                // above. FillSettings comes first so that the red backgrounds set by
                // CheckConfiguration apply to the freshly loaded fields.
                CheckFolders();
                // demo features if application is runned in demo mode
                if (Global.DemoMode)
                {
                    // Runs last because DemoInit overwrites lblError, so any message from the
                    // checks above is replaced by the demo notice.
                    DemoInit();
                }
            }
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // Releases the impersonation set up for this request. The field is null when no
            // operation account is configured or when creating it failed.
            if (impersonator != null) impersonator.Dispose();
        }

        /// <summary>
        /// Only full GET requests are sent to Error.aspx, with the base exception stored in
        /// Session. Errors during postbacks pass through this handler untouched; asynchronous ones
        /// are handled by scriptManager_AsyncPostBackError.
        /// </summary>
        public void Page_Error(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                Exception ex = Server.GetLastError().GetBaseException();
                Session["Page_Error"] = ex;
                Response.Redirect("Error.aspx");
            }
        }

        /// <summary>
        /// Builds the HTML that the ScriptManager sends to the client when a partial postback
        /// throws, and appends a copy of the exception to a file.
        /// </summary>
        protected void scriptManager_AsyncPostBackError(object sender, AsyncPostBackErrorEventArgs e)
        {
            // The placeholders are 0 for the type, 1 for the message, 2 for the target site and 3
            // for the stack trace. The trailing link hides pnError in the browser.
            string detailsFormat = new System.Text.StringBuilder()
                .Append("<b>Type: </b>{0}<br>")
                .Append("<b>Message: </b>{1}<br>")
                .Append("<b>Target site: </b>{2}<br>")
                .Append("<b>Stack trace: </b><br>{3}")
                .Append("<br><a href='#' onclick=\"document.getElementById('pnError').style.display = 'none';\">Close</a>")
                .ToString();

            const string errorMessageFormat =
                "<br><b><span style='color:#800000;'>{0}</span></b>&nbsp;" +
                "<a id='aDetails' href='#' onclick=\"document.getElementById('divDetails').style.display = 'block';\">Details</a>" +
                "<div id='divDetails' style='display:none'>{1}</div>";

            // The inner exception is used when present, since the thrown one may only wrap the
            // real cause.
            Exception baseException = e.Exception.InnerException ?? e.Exception;
            // Each value is HTML-encoded before insertion. Stack-trace line breaks followed by
            // three spaces and "at" are then turned into <br>, so each frame gets its own line;
            // for example "\r\n   at A.B()" becomes "<br>at A.B()".
            string details = String.Format(detailsFormat, HttpUtility.HtmlEncode(baseException.GetType().ToString()),
                HttpUtility.HtmlEncode(baseException.Message), HttpUtility.HtmlEncode(Convert.ToString(baseException.TargetSite)),
                HttpUtility.HtmlEncode(baseException.StackTrace).Replace("\r\n   at", "<br>at"));
            // Shows the encoded message with a Details link that reveals the hidden div holding
            // the block built above.
            scriptManager.AsyncPostBackErrorMessage = String.Format(errorMessageFormat, HttpUtility.HtmlEncode(baseException.Message), details);

            // write the exception object to the application folder
            try
            {
                // FileMode.Append creates exceptions.xml in the application root on first use and
                // adds one SOAP-serialized record per error after that. Any failure while writing
                // is swallowed, so logging cannot replace the error being reported.
                using (FileStream fs = new FileStream(Path.Combine(Server.MapPath("~/"), "exceptions.xml"), FileMode.Append))
                {
                    SoapFormatter soapFormatter = new SoapFormatter();
                    soapFormatter.Serialize(fs, baseException);
                }
            }
            catch { }
        }

        protected void lbSwitchPanel_Click(object sender, EventArgs e)
        {
            // Reachable only in Windows mode, since Page_Load hides the link for Forms. Leaves the
            // admin panel for the default page.
            Response.Redirect("Default.aspx");
        }

        protected void lbLogout_Click(object sender, EventArgs e)
        {
            // In Forms mode, signs the user out and sends the browser to the configured login
            // page.
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                FormsAuthentication.SignOut();
                FormsAuthentication.RedirectToLoginPage();
            }
            else
            {
                // In Windows mode, registers a script that clears the browser's cached
                // credentials, abandons the session and redirects to Logout.aspx.
                ScriptManager.RegisterStartupScript(this, GetType(), "logOut",
                    "document.execCommand('ClearAuthenticationCache', false);", true);
                Session.Abandon();
                Context.Response.StatusCode = 401;
                Response.Redirect("Logout.aspx");
            }
        }

        protected void lbNewFolder_Click(object sender, EventArgs e)
        {
            // Rebuilds the owner list first, so accounts created on earlier postbacks are offered
            // and the empty check below sees the current store.
            Page_Init(null, null);
            if (ddlAvailableOwners.Items.Count == 0)
            {
                ShowMessage("There are no available owners for folder. Create a user or group first.");
                return;
            }
            // Puts the shared folder form into Add mode. The edit path hides the conceal option,
            // so it is shown again here.
            btnAddUpdateFolder.CommandName = "Add";
            btnAddUpdateFolder.Text = "Add";
            cbConcealFtpName.Visible = true;
            ddlAvailableOwners.Enabled = true;
            pnAddFolder.Visible = true;
        }

        protected void lbNewUser_Click(object sender, EventArgs e)
        {
            // Creating Windows users is blocked in demo mode, and the form stays hidden.
            if (Global.DemoMode && Global.AuthenticationMode == AuthenticationMode.Windows)
            {
                ShowMessage("In the demo version you cannot create windows users.");
                return;
            }
            // Add mode with an editable name box.
            btnAddUpdateUser.CommandName = "Add";
            btnAddUpdateUser.Text = "Add";
            txtNewUserName.Enabled = true;
            pnAddUser.Visible = true;
        }

        protected void lbNewGroup_Click(object sender, EventArgs e)
        {
            if (Global.DemoMode && Global.AuthenticationMode == AuthenticationMode.Windows)
            {
                ShowMessage("In the demo version you cannot create windows groups.");
                return;
            }
            btnAddUpdateGroup.CommandName = "Add";
            btnAddUpdateGroup.Text = "Add";
            txtNewGroupName.Enabled = true;
            pnAddGroup.Visible = true;
        }

        protected void lbNewAdmin_Click(object sender, EventArgs e)
        {
            // Resets the admin form for a new entry. It clears the name and the password values
            // prefilled by gvAdmins_SelectedIndexChanged, and re-enables the name-uniqueness and
            // password-format validators that the edit path turns off.
            btnAddUpdateAdmin.CommandName = "Add";
            btnAddUpdateAdmin.Text = "Add";
            txtNewAdminName.ReadOnly = false;
            txtNewAdminName.Text = String.Empty;
            txtNewAdminPassword.Attributes.Remove("value");
            txtNewAdminPasswordConfirm.Attributes.Remove("value");
            cvNewAdminName.Enabled = revNewAdminPassword.Enabled = true;
            pnAddAdmin.Visible = true;
        }

        protected void btnAddUpdateAdmin_Click(object sender, EventArgs e)
        {
            // re-validate to fire CustomValidator 
            Page.Validate("NewAdmin");
            // Page.Validate repeats the group's checks on the server, where cvNewAdminName can
            // look up existing admins. Nothing is saved while any validator in the group fails.
            if (!Page.IsValid)
            {
                return;
            }

            switch (btnAddUpdateAdmin.CommandName)
            {
                case "Add":
                    Global.AdminManager.AddAdmin(new AdminAccount(
                        txtNewAdminName.Text,
                        txtNewAdminPassword.Text));
                    break;

                case "Update":
                    // The name box is read-only in Update mode, so only the password can change.
                    // An unchanged stub means nothing was typed, and no update is made.
                    if (txtNewAdminPassword.Text != passwordStub)
                    {
                        Global.AdminManager.UpdateAdmin(new AdminAccount(
                            txtNewAdminName.Text,
                            txtNewAdminPassword.Text));
                    }
                    break;
            }
           
            // After either branch, clears the selection, reloads the grid and hides the form.
            gvAdmins.SelectedIndex = -1;
            gvAdmins.DataBind();
            pnAddAdmin.Visible = false;
        }

        protected void btnEditAdminCancel_Click(object sender, EventArgs e)
        {
            gvAdmins.SelectedIndex = -1;
            pnAddAdmin.Visible = false;
        }

        protected void btnAddUpdateGroup_Click(object sender, EventArgs e)
        {
            // re-validate to fire CustomValidator 
            Page.Validate("NewGroup");
            if (!Page.IsValid)
            {
                return;
            }

            switch (btnAddUpdateGroup.CommandName)
            {
                case "Add":
                    try
                    {
                        // A new group gets id 0. Its members come from usersList, which was
                        // captured in Page_Load before the lists were rebound.
                        Global.AccountManager.AddGroup(new GroupAccount(
                            0,
                            txtNewGroupName.Text,
                            txtNewGroupDescription.Text,
                            usersList));
                    }
                    catch (Exception ex)
                    {
                        // An exception from the manager is shown as an alert. The form is still
                        // reset below, so the typed values are not kept.
                        ShowMessage(ex.Message);
                    }
                    break;

                case "Update":
                    // ASP.NET authentication
                    if (Global.AccountManager is AccountManager)
                    {
                        // The grid's data key is an int id with the Forms AccountManager and the
                        // Path string with the NT manager, as set in Page_Load. The cast must
                        // match the active manager.
                        Global.AccountManager.UpdateGroup(new GroupAccount(
                            (int)gvGroups.SelectedDataKey.Value,
                            txtNewGroupName.Text,
                            txtNewGroupDescription.Text,
                            usersList));
                    }
                    // NT authentication
                    else
                    {
                        Global.AccountManager.UpdateGroup(new GroupAccount(
                            (string)gvGroups.SelectedDataKey.Value,
                            txtNewGroupName.Text,
                            txtNewGroupDescription.Text,
                            usersList));
                    }
                    break;
            }

            // Membership changes show up in the users grid and can alter folder rows, so those
            // grids are rebound and their update panels refreshed. The startup script keeps the
            // accounts tab selected after the partial postback.
            gvGroups.SelectedIndex = -1;
            gvGroups.DataBind();
            gvUsers.DataBind();
            gvFolders.DataBind();
            pnAddGroup.Visible = false;
            upUsers.Update();
            upFolders.Update();
            ScriptManager.RegisterStartupScript(this, GetType(), "showAccountsTab",
                "selectView('pnAccountsView');", true);
        }

        protected void btnEditGroupCancel_Click(object sender, EventArgs e)
        {
            gvGroups.SelectedIndex = -1;
            pnAddGroup.Visible = false;
        }

        protected void btnAddUpdateUser_Click(object sender, EventArgs e)
        {
            // re-validate to fire CustomValidator 
            Page.Validate("NewUser");
            if (!Page.IsValid)
            {
                return;
            }

            switch (btnAddUpdateUser.CommandName)
            {
                case "Add":
                    try
                    {
                        Global.AccountManager.AddUser(new UserAccount(
                            0,
                            txtNewUserName.Text,
                            txtNewUserPassword.Text,
                            groupsList));
                    }
                    catch (Exception ex)
                    {
                        ShowMessage(ex.Message);
                    }
                    break;

                case "Update":
                    // Null is passed in place of the stub, so an untouched password box sends no
                    // password. The data-key cast below follows the same Forms/NT split as the
                    // group form.
                    string password = txtNewUserPassword.Text != passwordStub ? txtNewUserPassword.Text : null;
                    // ASP.NET authentication
                    if (Global.AccountManager is AccountManager)
                    {
                        Global.AccountManager.UpdateUser(new UserAccount(
                            (int)gvUsers.SelectedDataKey.Value,
                            txtNewUserName.Text,
                            password,
                            groupsList));
                    }
                    // NT authentication
                    else
                    {
                        Global.AccountManager.UpdateUser(new UserAccount(
                            (string)gvUsers.SelectedDataKey.Value,
                            txtNewUserName.Text,
                            password,
                            groupsList));
                    }
                    break;
            }

            gvUsers.SelectedIndex = -1;
            // Clears the captured ticks once they have been saved, before the grids are rebound.
            groupsList.Clear();
            gvUsers.DataBind();
            gvGroups.DataBind();
            gvFolders.DataBind();
            pnAddUser.Visible = false;
            upGroups.Update();
            upFolders.Update();
            ScriptManager.RegisterStartupScript(this, GetType(), "showAccountsTab",
                "selectView('pnAccountsView');", true);
        }

        protected void btnEditUserCancel_Click(object sender, EventArgs e)
        {
            gvUsers.SelectedIndex = -1;
            pnAddUser.Visible = false;
        }

        protected void btnAddUpdateFolder_Click(object sender, EventArgs e)
        {
            // re-validate to fire CustomValidators 
            Page.Validate("NewFolder");
            if (!Page.IsValid)
            {
                return;
            }

            // determine folder unique id
            string uniqueId = cbConcealFtpName.Checked ? Guid.NewGuid().ToString() : null;

            // determine folder location
            string location = rbCustomLocation.Checked ? txtNewFolderLocation.Text : String.Empty;

            // throw message if folder path is uncorrect in the demo
            if (Global.DemoMode)
            {
                // In demo mode only custom locations are checked. The path must start with
                // DemoStoreRoot, compared without case, and must contain no dot.
                if (!String.IsNullOrEmpty(location))
                {
                    if (!location.StartsWith(Global.DemoStoreRoot, StringComparison.InvariantCultureIgnoreCase) ||
                        location.Contains("."))
                    {
                        // Backslashes are doubled because ShowMessage places the text in a
                        // JavaScript string literal and escapes only quotes. For example, a root
                        // of C:\Demo is written as C:\\Demo and the alert shows C:\Demo.
                        ShowMessage("In the demo the path to a physical folder should start with " + Global.DemoStoreRoot.Replace(@"\", @"\\"));
                        return;
                    }
                }
            }

            // uniqueId is a fresh GUID only when the FTP name is to be concealed, and null
            // otherwise. An empty location means the default location was chosen.
            switch (btnAddUpdateFolder.CommandName)
            {
                case "Add":
                    // The owner is looked up as a group first and only then as a user, so a group
                    // wins when a group and a user share the name.
                    GroupAccount groupAccount = Global.AccountManager.GetGroup(selectedOwner);
                    if (groupAccount != null)
                    {
                        // for NT authentication set domain to the path as user may not have it
                        if (Global.AccountManager is NTAccountManager)
                        {
                            // With the NT manager, the account's Domain is set from the manager
                            // before its directory is created.
                            groupAccount.Domain = (Global.AccountManager as NTAccountManager).Domain;
                        }
                        groupAccount.CreateFilesystemDirectory();
                    }
                    else
                    {  
                        UserAccount userAccount = Global.AccountManager.GetUser(selectedOwner);
                        if (userAccount == null)
                        {
                            // Reached when the owner name matches neither a group nor a user, for
                            // instance when the account was removed after the list was built.
                            // Nothing is created in that case.
                            ShowMessage("Unable to get data for user or group with name '" + selectedOwner + "'.");
                            return;
                        }
                        // for NT authentication set domain to the path as user may not have it
                        if (Global.AccountManager is NTAccountManager)
                        {
                            userAccount.Domain = (Global.AccountManager as NTAccountManager).Domain;
                        }
                        userAccount.CreateFilesystemDirectory();
                    }
                    // A new record gets id 0, and the current user is stored as the folder's
                    // creator.
                    Global.FolderManager.AddFolder(new FtpFolder(
                        0,
                        txtNewFolderName.Text,
                        txtNewFolderDescription.Text,
                        selectedOwner,
                        uniqueId,
                        location,
                        Global.CurrentUserName,
                        cbAllowRead.Checked,
                        cbAllowWrite.Checked));
                    break;

                case "Update":
                    // Edits pass null for the GUID and the creator and take the id from the
                    // selected row's integer data key.
                    Global.FolderManager.UpdateFolder(new FtpFolder(
                        (int)gvFolders.SelectedDataKey.Value,
                        txtNewFolderName.Text,
                        txtNewFolderDescription.Text,
                        selectedOwner,
                        null,
                        location,
                        null,
                        cbAllowRead.Checked,
                        cbAllowWrite.Checked));
                    break;
            }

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
        /// Hands the ObjectDataSource the shared manager instance instead of letting it construct
        /// one, so the grids read and write through the same object as the handlers.
        /// </summary>
        protected void odsGroups_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = Global.AccountManager;
        }

        /// <summary>
        /// Same as odsGroups: the users grid works through the shared account manager.
        /// </summary>
        protected void odsUsers_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = Global.AccountManager;
        }

        /// <summary>
        /// The folders grid works through the shared folder manager.
        /// </summary>
        protected void odsFolders_ObjectCreating(object sender, ObjectDataSourceEventArgs e)
        {
            e.ObjectInstance = Global.FolderManager;
        }

        /// <summary>
        /// Supplies null for the ownerName and ownerGroups parameters of the folder select method.
        /// These are the two arguments that CheckFolders fills with the current user's name and
        /// groups.
        /// </summary>
        protected void odsFolders_Selecting(object sender, ObjectDataSourceSelectingEventArgs e)
        {
            e.InputParameters.Add("ownerName", null);
            e.InputParameters.Add("ownerGroups", null);
        }

        /// <summary>
        /// In Add mode the name must not belong to an existing admin. Update mode accepts any name
        /// because the name box is read-only then.
        /// </summary>
        protected void cvNewAdminName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (String.Compare(btnAddUpdateAdmin.CommandName, "Add", true) == 0)
            {
                args.IsValid = (Global.AdminManager.GetAdmin(args.Value) == null);
            }
            else
            {
                args.IsValid = true;
            }
        }

        /// <summary>
        /// Add mode needs an unused name. Update mode accepts the selected row's own name, compared
        /// without case, and otherwise needs an unused name; for example, renaming "team" to "Team"
        /// passes, but renaming it to another existing group fails. With no selected row, IsValid
        /// keeps its default of true.
        /// </summary>
        protected void cvNewGroupName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            bool exist = Global.AccountManager.GetGroup(args.Value) != null;
            if (String.Compare(btnAddUpdateGroup.CommandName, "Add", true) == 0)
            {
                args.IsValid = !exist;
            }
            else
            {
                if (gvGroups.SelectedRow != null)
                {
                    string selectedGroupName = gvGroups.SelectedRow.Cells[ciGroupName].Text;
                    if (String.Compare(args.Value, selectedGroupName, true) == 0)
                    { // Update without changing name
                        args.IsValid = true;
                    }
                    else // update with changing name
                    {
                        args.IsValid = !exist;
                    }
                }
            }    
        }

        /// <summary>
        /// Same rules as cvNewGroupName_ServerValidate, applied to user names and the users grid.
        /// </summary>
        protected void cvNewUserName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            bool exist = Global.AccountManager.GetUser(args.Value) != null;
            if (String.Compare(btnAddUpdateUser.CommandName, "Add", true) == 0)
            {
                args.IsValid = !exist;
            }
            else
            {
                if (gvUsers.SelectedRow != null)
                {
                    string selectedUserName = gvUsers.SelectedRow.Cells[ciUserName].Text;
                    if (String.Compare(args.Value, selectedUserName, true) == 0)
                    {
                        args.IsValid = true;
                    }
                    else
                    {
                        args.IsValid = !exist;
                    }
                }
            }
        }

        /// <summary>
        /// Same rules again, with folder names checked through the folder manager.
        /// </summary>
        protected void cvNewFolderName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            bool exist = Global.FolderManager.GetFolder(args.Value) != null;
            if (String.Compare(btnAddUpdateFolder.CommandName, "Add", true) == 0)
            {
                args.IsValid = !exist;
            }
            else
            {
                if (gvFolders.SelectedRow != null)
                {
                    string selectedFolderName = gvFolders.SelectedRow.Cells[ciFolderName].Text;
                    if (String.Compare(args.Value, selectedFolderName, true) == 0)
                    {
                        args.IsValid = true;
                    }
                    else
                    {
                        args.IsValid = !exist;
                    }
                }
            }
        }

        /// <summary>
        /// Only the root of a custom path is checked, not the folder itself.
        /// </summary>
        protected void cvNewFolderLocation_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // validate default location
            if (rbDefaultLocation.Checked)
            {
                args.IsValid = true;
                return;
            }

            // check whether the custom location physically exists
            try
            {
                // Example: D:\Shares\Docs gives the root D:\ and passes when that drive exists. A
                // relative path gives an empty root, the DirectoryInfo constructor rejects it, and
                // the catch marks the field invalid.
                string rootPath = Path.GetPathRoot(args.Value);
                DirectoryInfo rootInfo = new DirectoryInfo(rootPath);
                args.IsValid = rootInfo.Exists;
            }
            catch
            {
                args.IsValid = false;
            }
        }

        protected void cvOperationAccountName_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Checks that the typed name can log on with the typed password, or with the stored
            // one when OperationPasswordEntered falls back to it.
            args.IsValid = Impersonator.TryLogon(txtOperationAccountName.Text, null, OperationPasswordEntered);
        }

        protected void cvDirectoryRoot_ServerValidate(object source, ServerValidateEventArgs args)
        {
            try
            {
                // Only the Active Directory option needs an existing directory entry. Exceptions
                // from the lookup count as invalid.
                args.IsValid = rbActiveDirectory.Checked ? DirectoryEntry.Exists(args.Value) : true;
            }
            catch
            {
                args.IsValid = false;
            }
        }

        protected void cvFilesystemRoot_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Directory.Exists also returns false for an empty path or one the process cannot
            // reach.
            args.IsValid = Directory.Exists(args.Value);
        }

        protected void cvFtpRoot_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // The FTP root is checked only when the process has admin rights. This matches
            // CheckConfiguration, which skips the same check otherwise.
            if (Global.IsCurrentProcessAdmin)
            {
                try
                {
                    args.IsValid = DirectoryEntry.Exists(args.Value);
                }
                catch
                {
                    args.IsValid = false;
                }
            }
            else
            {
                args.IsValid = true;
            }
        }

        protected void cvRegister_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // The key is decrypted from hex, and an empty result rejects it.
            string metadata = Global.DecryptFromHexString(txtLicenseKey.Text);
            if (String.IsNullOrEmpty(metadata))
            {
                args.IsValid = false;
            }
            else
            {
                // Fields are colon-separated. Index 2 is the field that CheckMetadata shows as the
                // product version, and the key is accepted only when it equals "1.0".
                string[] urlParts = metadata.Split(':');
                args.IsValid = urlParts[2] == "1.0";
            }
        }

        protected void gvUsers_RowCreated(object sender, GridViewRowEventArgs e)
        {
            // Adds a browser confirmation to the Delete button in column 0. Returning false from
            // onclick cancels the postback when the user declines.
            foreach (Control ctrl in e.Row.Cells[ciAdminDelete].Controls)
            {
                IButtonControl ibtn = ctrl as IButtonControl;
                if (ibtn != null)
                {
                    if (ibtn.CommandName == "Delete")
                    {
                        ((WebControl)ctrl).Attributes.Add("onclick", "if (!confirm('Are you sure you want to delete this user?')) return false;");
                    }
                }
            }
        }

        protected void gvUsers_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // A missing session flag counts as false, so passwords start hidden.
            bool showPasswords = (Session["ShowPasswords"] as Nullable<bool>) ?? false;
     
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                // Only Forms mode has the header toggle; its image and tooltip reflect the current
                // state.
                if (e.Row.RowType == DataControlRowType.Header)
                {
                    ImageButton ibtnShowPasswords = (ImageButton)e.Row.FindControl("ibtnShowPasswords");
                    ibtnShowPasswords.ImageUrl = showPasswords ? "Images/hidepasswords.gif" : "Images/showpasswords.gif";
                    ibtnShowPasswords.ToolTip = showPasswords ? "Hide passwords" : "Show passwords";
                }
            }

            // Windows mode always masks the column. Forms mode masks it unless the session flag is
            // set.
            if (Global.AuthenticationMode == AuthenticationMode.Windows || !showPasswords)
            {
                if (e.Row.RowType == DataControlRowType.DataRow)
                    e.Row.Cells[ciUserPassword].Text = passwordStub;
            }
        }

        protected void gvUsers_RowDeleted(object sender, GridViewDeletedEventArgs e)
        {
            // Nothing is cleaned when the grid supplied no field values.
            if (e.Values.Count == 0)
            {
                return;
            }
            // The deleted row's first value is taken as the user name. Folders referring to it are
            // cleaned up, and the folder grid is refreshed.
            string deletedUserName = (string)e.Values[0];
            Global.FolderManager.Cleanup(deletedUserName);
            gvFolders.DataBind();
            upFolders.Update();
            ScriptManager.RegisterStartupScript(this, GetType(), "showAccountsTab",
                "selectView('pnAccountsView');", true);
        }

        protected void gvGroups_RowCreated(object sender, GridViewRowEventArgs e)
        {
            // Same confirmation as gvUsers_RowCreated, worded for groups.
            foreach (Control ctrl in e.Row.Cells[ciAdminDelete].Controls)
            {
                IButtonControl ibtn = ctrl as IButtonControl;
                if (ibtn != null)
                {
                    if (ibtn.CommandName == "Delete")
                    {
                        ((WebControl)ctrl).Attributes.Add("onclick", "if (!confirm('Are you sure you want to delete this group?')) return false;");
                    }
                }
            }
        }

        protected void gvGroups_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // name tooltip
                TableCell nameCell = e.Row.Cells[ciGroupName];
                // The group's description becomes the name cell's tooltip.
                nameCell.ToolTip = ((GroupAccount)e.Row.DataItem).Description;

                // users tooltip
                TableCell usersCell = e.Row.Cells[ciGroupUsers];
                // The full decoded member list goes to the tooltip, and the visible text is cut to
                // 50 characters. Example: a 62-character list keeps its first 50 characters, loses
                // any trailing spaces and ends with "...".
                usersCell.ToolTip = Server.HtmlDecode(usersCell.Text);
                if (usersCell.Text.Length > 50) // Length of users column text no more than 2 lines
                {
                    usersCell.Text = usersCell.Text.Remove(50).TrimEnd(' ') + "...";
                }
            }
        }

        protected void gvGroups_RowUpdated(object sender, GridViewUpdatedEventArgs e)
        {
            // Group edits made in the grid also affect the users grid and both checkbox lists, so
            // those are rebound.
            gvUsers.DataBind();
            cblAvailableGroups.DataBind();
            cblAvailableUsers.DataBind();
        }

        protected void gvGroups_RowDeleted(object sender, GridViewDeletedEventArgs e)
        {
            if (e.Values.Count == 0)
            {
                return;
            }
            // Folders owned by the deleted group are cleaned up. Every view that shows groups or
            // memberships is then rebound and refreshed.
            string deletedGroupName = (string)e.Values[0];
            Global.FolderManager.Cleanup(deletedGroupName);
            gvUsers.DataBind();
            gvFolders.DataBind();
            cblAvailableGroups.DataBind();
            cblAvailableUsers.DataBind();
            upUsers.Update();
            upFolders.Update();
            ScriptManager.RegisterStartupScript(this, GetType(), "showAccountsTab",
                "selectView('pnAccountsView');", true);
        }

        protected void gvAdmins_RowCreated(object sender, GridViewRowEventArgs e)
        {
            // Same confirmation as the other grids, worded for admin accounts.
            foreach (Control ctrl in e.Row.Cells[ciAdminDelete].Controls)
            {
                IButtonControl ibtn = ctrl as IButtonControl;
                if (ibtn != null)
                {
                    if (ibtn.CommandName == "Delete")
                    {
                        ((WebControl)ctrl).Attributes.Add("onclick", "if (!confirm('Are you sure you want to delete this account?')) return false;");
                    }
                }
            }
        }

        protected void gvAdmins_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // password
                string password = Server.HtmlDecode(e.Row.Cells[ciAdminPassword].Text).Trim();
                // An empty bound cell renders as &nbsp;. HtmlDecode turns that into a non-breaking
                // space, which Trim removes, so the cell shows the stub instead.
                if (String.IsNullOrEmpty(password))
                {
                    e.Row.Cells[ciAdminPassword].Text = passwordStub;
                }
            }
        }

        protected void gvAdmins_DataBound(object sender, EventArgs e)
        {
            // With exactly one admin row, the delete link is disabled, swapped for a greyed image
            // and made to cancel its click, so the grid offers no way to delete the last admin.
            // The cast expects the first control in column 0 to be a LinkButton.
            if (gvAdmins.Rows.Count == 1)
            {
                LinkButton button = (LinkButton)gvAdmins.Rows[0].Cells[ciAdminDelete].Controls[0];
                button.Enabled = false;
                button.Attributes.Add("onclick", "return false;");
                button.Text = "<img src='Images/deletedisabled.gif' border='0' />";
                button.Style.Add("cursor", "default");
            }
        }

        protected void gvGroups_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // disable delete some groups in the demo version
            if (Global.DemoMode)
            {
                // Demo mode protects one group by name, compared without case, and blocks every
                // group deletion in Windows mode. Both messages share ShowMessage's script key, so
                // only the first one registered is shown.
                string name = e.Values["Name"].ToString();
                if (String.Compare(name, "Group1", true) == 0)
                {
                    ShowMessage("In the demo version you cannot delete this group.");
                    e.Cancel = true;
                }
                if (Global.AuthenticationMode == AuthenticationMode.Windows)
                {
                    ShowMessage("In the demo version you cannot delete windows groups.");
                    e.Cancel = true;
                }
            }
        }

        protected void gvUsers_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // disable delete some users in the demo version
            if (Global.DemoMode)
            {
                // Same pattern for users: three fixed names are protected, and all Windows user
                // deletions are cancelled in demo mode.
                string name = e.Values["Name"].ToString();
                if (String.Compare(name, "TestUser1", true) == 0 ||
                    String.Compare(name, "TestUser2", true) == 0 ||
                    String.Compare(name, "JohnDow", true) == 0)
                {
                    ShowMessage("In the demo version you cannot delete this user.");
                    e.Cancel = true;
                }
                if (Global.AuthenticationMode == AuthenticationMode.Windows)
                {
                    ShowMessage("In the demo version you cannot delete windows users.");
                    e.Cancel = true;
                }
            }
        }

        protected void gvFolders_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // disable delete some folders in the demo version
            if (Global.DemoMode)
            {
                // The folder is fetched by its Id key to learn its owner. When it no longer
                // exists, the deletion proceeds without a check.
                int folderId = (int)e.Keys["Id"];
                FtpFolder folder = Global.FolderManager.GetFolder(folderId);
                if (folder == null)
                {
                    return;
                }
                string ownerShortName = folder.OwnerShortName;
                if (String.Compare(ownerShortName, "TestUser1", true) == 0 ||
                    String.Compare(ownerShortName, "TestUser2", true) == 0 ||
                    String.Compare(ownerShortName, "JohnDow", true) == 0 ||
                    String.Compare(ownerShortName, "Group1", true) == 0)
                {
                    ShowMessage("In the demo version you cannot delete this folder.");
                    e.Cancel = true;
                }
            }
        }

        protected void gvFolders_RowCreated(object sender, GridViewRowEventArgs e)
        {
            // Same confirmation as the other grids, worded for folders.
            foreach (Control ctrl in e.Row.Cells[ciAdminDelete].Controls)
            {
                IButtonControl ibtn = ctrl as IButtonControl;
                if (ibtn != null)
                {
                    if (ibtn.CommandName == "Delete")
                    {
                        ((WebControl)ctrl).Attributes.Add("onclick", "if (!confirm('Are you sure you want to delete this folder?')) return false;");
                    }
                }
            }
        }

        protected void gvFolders_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header and footer rows carry no FtpFolder and leave here.
            FtpFolder ftpFolder = e.Row.DataItem as FtpFolder;
            if (ftpFolder == null)
            {
                return;
            }

            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // dim rows with owner names not being in list of available owners
                if (!ddlAvailableOwners.Items.Contains(new ListItem(e.Row.Cells[ciFolderOwner].Text)))
                {
                    // Rows whose owner is missing from ddlAvailableOwners, such as a deleted
                    // account, are shown in grey italics.
                    e.Row.ForeColor = Color.Gray;
                    e.Row.Font.Italic = true;
                }

                // set 'open' hyperlink URL attribute of a LinkButton for a new browser window
                HyperLink urlLink = e.Row.FindControl("hlOpenFolder") as HyperLink;
                if (urlLink == null)
                {
                    return;
                }
                // The open link gets the folder's own URL. The row is left unchanged if the
                // template has no such link.
                urlLink.NavigateUrl = ftpFolder.GetUrl();
            }
        }

        protected void gvFolders_RowCommand(object sender, GridViewCommandEventArgs e)
        {
        }

        protected void gvAdmins_SelectedIndexChanged(object sender, EventArgs e)
        {
            txtNewAdminName.Text = gvAdmins.SelectedRow.Cells[ciAdminName].Text;
                   
            // An empty password cell becomes the stub, as in gvAdmins_RowDataBound.
            string password = Server.HtmlDecode(gvAdmins.SelectedRow.Cells[ciAdminPassword].Text).Trim();
            if (String.IsNullOrEmpty(password))
            {
                password = passwordStub;
            }
            
            // Password-mode boxes do not render their Text, so the value attribute carries the
            // prefilled text. lbNewAdmin_Click removes it again.
            txtNewAdminPassword.Attributes.Add("value", password);
            txtNewAdminPasswordConfirm.Attributes.Add("value", password);
            
            // These two validators stay off while editing. The onFocus handlers call the client
            // function resetFields with both box ids.
            cvNewAdminName.Enabled = revNewAdminPassword.Enabled = false;
            txtNewAdminPassword.Attributes.Add("onFocus", "resetFields('txtNewAdminPassword', 'txtNewAdminPasswordConfirm')");
            txtNewAdminPasswordConfirm.Attributes.Add("onFocus", "resetFields('txtNewAdminPassword', 'txtNewAdminPasswordConfirm')");

            btnAddUpdateAdmin.CommandName = "Update";
            btnAddUpdateAdmin.Text = "Update";
            pnAddAdmin.Visible = true;
            txtNewAdminName.ReadOnly = true;
        }

        protected void gvGroups_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Windows groups cannot be edited in demo mode, and the selection is undone.
            if (Global.DemoMode && Global.AuthenticationMode == AuthenticationMode.Windows)
            {
                ShowMessage("In the demo version you cannot edit windows groups.");
                gvGroups.SelectedIndex = -1;
                return;
            }
            // The group is read by the name shown in the selected row. One group name is then
            // protected in demo mode.
            GroupAccount groupAccount = Global.AccountManager.GetGroup(gvGroups.SelectedRow.Cells[ciGroupName].Text);
            if (Global.DemoMode && String.Compare(groupAccount.Name, "Group1", true) == 0)
            {
                ShowMessage("In the demo version you cannot change this group.");
                gvGroups.SelectedIndex = -1;
                return;
            }
            txtNewGroupName.Text = groupAccount.Name;
            txtNewGroupDescription.Text = groupAccount.Description;
            // Client-side checking is turned off so the name is checked on the server, where
            // cvNewGroupName_ServerValidate can compare it with the selected row.
            cvNewGroupName.EnableClientScript = false;

            // reset the group membership selection
            string[] members = groupAccount.Users.Split(',');
            // Ticks each user whose text matches a member name, trimmed and compared without case.
            // The inner loop stops at the first match, and each non-match clears the box, so after
            // the loop a box is ticked only if some member matched. Example: "alpha, beta" ticks
            // alpha and beta and clears every other box.
            foreach (ListItem user in cblAvailableUsers.Items)
            {
                foreach (string member in members)
                {
                    if (String.Compare(member.Trim(), user.Text, true) == 0)
                    {
                        user.Selected = true;
                        break;
                    }
                    user.Selected = false;
                }
            }

            btnAddUpdateGroup.CommandName = "Update";
            btnAddUpdateGroup.Text = "Update";
            pnAddGroup.Visible = true;
        }

        protected void gvUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Global.DemoMode && Global.AuthenticationMode == AuthenticationMode.Windows)
            {
                ShowMessage("In the demo version you cannot edit windows users.");
                gvUsers.SelectedIndex = -1;
                return;
            }
            // Looks up the user named in the selected row. Three fixed user names cannot be edited
            // in demo mode.
            UserAccount userAccount = Global.AccountManager.GetUser(gvUsers.SelectedRow.Cells[ciUserName].Text);
            if (Global.DemoMode)
            {
                if (String.Compare(userAccount.Name, "TestUser1", true) == 0 ||
                    String.Compare(userAccount.Name, "TestUser2", true) == 0 ||
                    String.Compare(userAccount.Name, "JohnDow", true) == 0)
                {
                    ShowMessage("In the demo version you cannot change this user.");
                    gvUsers.SelectedIndex = -1;
                    return;
                }
            }

            txtNewUserName.Text = userAccount.Name;
            string password = userAccount.Password;
            if (String.IsNullOrEmpty(password))
            {
                password = passwordStub;
            }
            // When Forms mode shows passwords in plain text, Page_PreRender makes the boxes
            // single-line, so Text is used. Otherwise the boxes are in password mode and need the
            // value attribute to be prefilled.
            bool showPasswords = (Session["ShowPasswords"] as Nullable<bool>) ?? false;
            if (Global.AuthenticationMode == AuthenticationMode.Forms && showPasswords)
            {
                txtNewUserPassword.Text = password;
                txtNewUserPasswordConfirm.Text = password;
            }
            else
            {
                txtNewUserPassword.Attributes.Add("value", password);
                txtNewUserPasswordConfirm.Attributes.Add("value", password);
            }
            // Name checking moves to the server, and the prefilled password is not tested against
            // the password pattern.
            cvNewUserName.EnableClientScript = false;
            revNewUserPassword.Enabled = false;
             
            // reset group membership selection
            string[] groups = userAccount.Groups.Split(',');

            // Uses the same matching as the group form: a group box is ticked when any trimmed
            // name in the user's comma-separated group list matches it without case.
            foreach (ListItem group in cblAvailableGroups.Items)
            {
                foreach (string g in groups)
                {
                    if (String.Compare(g.Trim(), group.Text, true) == 0)
                    {
                        group.Selected = true;
                        break;
                    }
                    group.Selected = false;
                }
            }

            btnAddUpdateUser.CommandName = "Update";
            btnAddUpdateUser.Text = "Update";
            pnAddUser.Visible = true;
        }

        protected void gvFolders_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The folder is read by the integer id in the selected row's data key. Folders of
            // protected demo owners cannot be edited.
            FtpFolder folder = Global.FolderManager.GetFolder((int)gvFolders.SelectedDataKey.Value);
            if (Global.DemoMode)
            {
                // disable edit some folders in the demo version
                string ownerShortName = folder.OwnerShortName;
                if (String.Compare(ownerShortName, "TestUser1", true) == 0 ||
                    String.Compare(ownerShortName, "TestUser2", true) == 0 ||
                    String.Compare(ownerShortName, "JohnDow", true) == 0 ||
                    String.Compare(ownerShortName, "Group1", true) == 0)
                {
                    ShowMessage("In the demo version you cannot change this folder.");
                    gvFolders.SelectedIndex = -1;
                    return;
                }
            }

            txtNewFolderName.Text = folder.Name;
            txtNewFolderDescription.Text = folder.Description;

            // add the owner if he does not exist in available owners list
            if (!ddlAvailableOwners.Items.Contains(new ListItem(folder.OwnerName)))
            {
                // An owner no longer in the list, such as a deleted account, is inserted at the
                // top so that the next line can select it.
                ddlAvailableOwners.Items.Insert(0, new ListItem(folder.OwnerName));
            }
            ddlAvailableOwners.Text = folder.OwnerName;

            cvNewFolderName.EnableClientScript = false;
            btnAddUpdateFolder.CommandName = "Update";
            btnAddUpdateFolder.Text = "Update";

            // The concealed-name option applies only when adding a folder, so the option and its
            // help block are hidden.
            cbConcealFtpName.Visible = false;
            dhbConcealFtpName.Visible = false;

            // A stored location selects the custom option and enables the path box. An empty
            // location selects the default option.
            rbCustomLocation.Checked = txtNewFolderLocation.Enabled = !String.IsNullOrEmpty(folder.Location);
            rbDefaultLocation.Checked = !rbCustomLocation.Checked;
            txtNewFolderLocation.Text = folder.Location;

            cbAllowRead.Checked = folder.AllowRead;
            cbAllowWrite.Checked = folder.AllowWrite;

            pnAddFolder.Visible = true;
        }

        protected void ibtnShowPasswords_Click(object sender, ImageClickEventArgs e)
        {
            // Flips the session flag. The rebind lets gvUsers_RowDataBound and Page_PreRender
            // apply the new state.
            bool showPasswords = (Session["ShowPasswords"] as Nullable<bool>) ?? false;
            Session["ShowPasswords"] = !showPasswords;
            gvUsers.DataBind();
            upUsers.Update();
        }

        protected void btnSaveSettings_Click(object sender, EventArgs e)
        {
            // Opens the root web.config; the changes are written back later through
            // Global.SaveConfiguration.
            System.Configuration.Configuration webConfig = WebConfigurationManager.OpenWebConfiguration("~/");
            AuthenticationSection authSection = (AuthenticationSection)webConfig.GetSection("system.web/authentication");
            Cryptor cryptor = new Cryptor();

            // re-validate to fire CustomValidators 
            Page.Validate("Settings");
            // On failure, the settings fields are refilled from the current configuration,
            // discarding the entered values, and any earlier success message is hidden.
            if (!Page.IsValid)
            {
                // restore configuration settings
                FillSettings();
                pnSuccessMessage.Visible = false;
                return;
            }

            // impersonate configured operation account
            if (!Global.IsCurrentProcessAdmin && 
                !String.IsNullOrEmpty(txtOperationAccountName.Text) &&
                !String.IsNullOrEmpty(OperationPasswordEntered))
            {
                // Without admin rights, the typed operation account replaces the request's
                // impersonation before the configuration is saved; the stored password is used
                // when the box is left empty. The previous impersonator is disposed first.
                if (impersonator != null)
                {
                    impersonator.Dispose();
                }
                impersonator = new Impersonator(txtOperationAccountName.Text, null, OperationPasswordEntered);
            }
            
            // save new settings to web.config
            if (String.Compare(authSection.Mode.ToString(), ddlAuthMode.Text, true) != 0)
            {
                // The mode changes only when the dropdown differs from the section, compared
                // without case. The reload script then runs the page under the new mode.
                authSection.Mode = (AuthenticationMode)Enum.Parse(typeof(AuthenticationMode), ddlAuthMode.Text, true);
                // fire scriptlet that refreshes page
                ScriptManager.RegisterStartupScript(this, GetType(), "refreshPage",
                    "window.location.reload(true);", true);
            }
            // The directory root is stored only for the Active Directory option and is cleared for
            // the local computer. Each key written here must already exist in appSettings, because
            // the indexer returns null for a missing key.
            webConfig.AppSettings.Settings["directoryRoot"].Value = rbActiveDirectory.Checked ? txtDirectoryRoot.Text : String.Empty;
            webConfig.AppSettings.Settings["dataStoreRoot"].Value = txtFilesystemRoot.Text;
            webConfig.AppSettings.Settings["ftpStoreRoot"].Value = txtFtpRoot.Text;
            webConfig.AppSettings.Settings["ftpHostName"].Value = txtFtpHost.Text;

            webConfig.AppSettings.Settings["operationAccountName"].Value = txtOperationAccountName.Text;
            if (!String.IsNullOrEmpty(OperationPasswordEntered) && !String.IsNullOrEmpty(txtOperationAccountName.Text))
            {
                // The password is stored as the hex form of the Cryptor-encrypted text. Because
                // OperationPasswordEntered falls back to the stored password, saving with an empty
                // box and the same name keeps it. Clearing the name clears the password too.
                webConfig.AppSettings.Settings["operationAccountPassword"].Value = HexEncoding.ToString(
                    cryptor.EncryptString(OperationPasswordEntered));
            }
            else
            {
                webConfig.AppSettings.Settings["operationAccountPassword"].Value = String.Empty;
            }
            // the password fields stay empty: the password is not sent back to the browser
            txtOperationAccountPassword.Attributes.Add("value", String.Empty);
            txtOperationAccountPasswordConfirm.Attributes.Add("value", String.Empty);

            // Booleans are stored through ToString, as "True" or "False".
            webConfig.AppSettings.Settings["allowRegistration"].Value = cbAllowRegistration.Checked.ToString();
            webConfig.AppSettings.Settings["enableFolderBrowser"].Value = cbEnableFolderBrowser.Checked.ToString();
            webConfig.AppSettings.Settings["allowCreateFolders"].Value = cbAllowCreateFolders.Checked.ToString();
            webConfig.AppSettings.Settings["deleteFtpDirectories"].Value = cbDeleteFtpDirectories.Checked.ToString();
            webConfig.AppSettings.Settings["deleteFilesystemDirectories"].Value = cbDeleteFilesystemDirectories.Checked.ToString();
            Global.SaveConfiguration(webConfig);

            // reset white background
            txtDirectoryRoot.BackColor = txtFtpRoot.BackColor = txtFilesystemRoot.BackColor = txtOperationAccountName.BackColor =
                txtOperationAccountPassword.BackColor = txtOperationAccountPasswordConfirm.BackColor = Color.White;

            // After the colours above clear the red marks set by CheckConfiguration, this shows
            // the success panel and re-enables the grids that a failed check disabled.
            pnSuccessMessage.Visible = true;
            SetEnableState(true);
        }

        protected void btnRegister_Click(object sender, EventArgs e)
        {
            // validate key
            Page.Validate("Register");
            // The Register group runs cvRegister, so only a key that decrypts and passes its field
            // check is stored in Global.Metadata.
            if (Page.IsValid)
            {
                // decrypt passed metadata
                Global.Metadata = Global.DecryptFromHexString(txtLicenseKey.Text);
                // fill license data
                CheckMetadata();
                // CheckMetadata appends the license data to the labels, and the license panel is
                // refreshed so the new data is sent back.
                upLicense.Update();
            }
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // show page error if it has occured
            if (!Global.DemoMode)
            {
                // Outside demo mode, showErrorPanel sets the error panel's display style. In demo
                // mode the style is left as it is, and the client gets a demoMode flag instead.
                pnError.Attributes.Add("style", !showErrorPanel ? "display:none" : "display:block");
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "demoLimitations", "var demoMode = true;", true);
            }

            bool showPasswords = (Session["ShowPasswords"] as Nullable<bool>) ?? false;
            // Plain-text mode hides the confirm box, its validators and its caption, and switches
            // the boxes to single-line so the text is visible. The other branch restores password
            // mode and the focus handlers.
            if (Global.AuthenticationMode == AuthenticationMode.Forms && showPasswords) // plain-text pasword display
            {
                txtNewUserPasswordConfirm.Visible = rfvNewUserPasswordConfirm.Visible = lblUserPasswordConfirm.Visible = cvUserPasswordsMatch.Visible = false;
                txtNewUserPassword.TextMode = txtNewUserPasswordConfirm.TextMode = TextBoxMode.SingleLine;
            }
            else
            {
                lblUserPasswordConfirm.Visible = true;
                txtNewUserPasswordConfirm.Visible = rfvNewUserPasswordConfirm.Visible = cvUserPasswordsMatch.Visible = true;
                txtNewUserPassword.TextMode = txtNewUserPasswordConfirm.TextMode = TextBoxMode.Password;
                txtNewUserPassword.Attributes.Add("onFocus", "resetFields('txtNewUserPassword', 'txtNewUserPasswordConfirm')");
                txtNewUserPasswordConfirm.Attributes.Add("onFocus", "resetFields('txtNewUserPassword', 'txtNewUserPasswordConfirm')");
            }

            // subscribe toggle events
            rbActiveDirectory.InputAttributes.Add("onClick", "toggleOptions('rbLocalComputer', 'txtDirectoryRoot');");
            // Each radio pair calls toggleOptions on click. The startup script applies it once on
            // load so that the path boxes match the checked option.
            rbLocalComputer.InputAttributes.Add("onClick", "toggleOptions('rbLocalComputer', 'txtDirectoryRoot');");
            rbDefaultLocation.InputAttributes.Add("onClick", "toggleOptions('rbDefaultLocation', 'txtNewFolderLocation');");
            rbCustomLocation.InputAttributes.Add("onClick", "toggleOptions('rbDefaultLocation', 'txtNewFolderLocation');");

            ScriptManager.RegisterStartupScript(this, GetType(), "toggleOptions",
                "toggleOptions('rbDefaultLocation', 'txtNewFolderLocation'); toggleOptions('rbLocalComputer', 'txtDirectoryRoot');", true);
            // ClientScript startup scripts are sent only with full page renders, so this initial
            // tab choice is not reapplied after partial postbacks. Handlers that must keep the
            // accounts tab register their own script through ScriptManager.
            ClientScript.RegisterStartupScript(GetType(), "initialTabSelect", "selectView('pnAccountsView');", true);

            // register tooltips
            if (!scriptManager.IsInAsyncPostBack)
            {
                // Tips are created once per full render. showTips and the hide or show of the
                // folder-form tips run after every postback.
                ScriptManager.RegisterStartupScript(this, GetType(), "createTips", "createTips();", true);
            }
            ScriptManager.RegisterStartupScript(this, GetType(), "showTips", "showTips();", true);
            if (!pnAddFolder.Visible)
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "hideTipsInv", "hideTipsInv();", true);
            }
            else
            {
                ScriptManager.RegisterStartupScript(this, GetType(), "showTipsInv", "showTipsInv();", true);
            }

            // register fixing panels width scriptlet
            ScriptManager.RegisterStartupScript(this, GetType(), "setPanelsWidth", "setPanelsWidth();", true);

            if (!Page.IsPostBack)
            {
                // License status is checked on the first GET only; btnRegister_Click calls
                // CheckMetadata itself after a new key is entered.
                CheckMetadata();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Prepares the folders of the current user on the first GET. It does nothing when that
        /// name has no user account record.
        /// </summary>
        private void CheckFolders()
        {
            UserAccount userAccount = Global.AccountManager.GetUser(Global.CurrentUserName);
            if (userAccount == null)
            {
                return;
            }
            // Folders are selected by the user's name and groups. Each one also gets the request's
            // client address added as allowed.
            List<FtpFolder> folders = Global.FolderManager.GetFolders(userAccount.Name, userAccount.Groups);
            foreach (FtpFolder folder in folders)
            {
                // create the path to a physical folder for the relative path
                if (folder.Location.Contains("%username%"))
                {
                    // Locations containing the %username% token get their FTP directory created
                    // for this user.
                    folder.CreateFtpDirectory();
                }

                // set allowed ip address for the current user
                folder.AddAllowedAddress(Request.UserHostAddress);
            }
        }

        /// <summary>
        /// Gives each invalid setting a pink background. If any check fails, it shows the error
        /// panel and disables editing; the fields checked are the ones FillSettings has just
        /// filled.
        /// </summary>
        private void CheckConfiguration()
        {
            // check the configuration
            bool errors = false;
            Color altBackColor = ColorTranslator.FromHtml("#FFE8E8");

            // directory root
            string directoryRoot = Global.DirectoryRoot;
            // An empty directory root means the local computer option and is not checked.
            if (!String.IsNullOrEmpty(directoryRoot))
            {
                bool validDirectoryRoot;
                try
                {
                    validDirectoryRoot = DirectoryEntry.Exists(directoryRoot);
                }
                catch
                {
                    validDirectoryRoot = false;
                }

                if (!validDirectoryRoot)
                {
                    errors = true;
                    txtDirectoryRoot.BackColor = altBackColor;
                }
            }

            // ftp store root
            if (Global.IsCurrentProcessAdmin)
            {
                // The FTP store root is checked only with admin rights, as in
                // cvFtpRoot_ServerValidate. Lookup errors count as invalid.
                string ftpStoreRoot = Global.FtpStoreRoot;
                bool validFtpStoreRoot;
                try
                {
                    validFtpStoreRoot = DirectoryEntry.Exists(ftpStoreRoot);
                }
                catch
                {
                    validFtpStoreRoot = false;
                }
                if (!validFtpStoreRoot)
                {
                    errors = true;
                    txtFtpRoot.BackColor = altBackColor;
                }
            }

            // data store root
            string dataStoreRoot = Global.DataStoreRoot;
            // The data store root must be set and must exist.
            if (String.IsNullOrEmpty(dataStoreRoot) || !Directory.Exists(dataStoreRoot))
            {
                errors = true;
                txtFilesystemRoot.BackColor = altBackColor;
            }

            // operation account
            if (!String.IsNullOrEmpty(Global.OperationUser) && 
                !Impersonator.TryLogon(Global.OperationUser, null, Global.OperationPassword))
            {
                // The operation account is tried only when one is configured. A failed logon marks
                // all three account fields.
                errors = true;
                txtOperationAccountName.BackColor = txtOperationAccountPassword.BackColor = txtOperationAccountPasswordConfirm.BackColor = altBackColor;
            }

            if (errors)
            {
                showErrorPanel = true;
                lblError.Text = "<b><span style='color:#800000;'>Some errors are detected in the application configuration. " +
                    "The application cannot normally work. Go to the Settings tab and correct red-marked values.</span></b>";
                // SetEnableState(false) disables the account and folder grids until
                // btnSaveSettings_Click succeeds.
                SetEnableState(false);
            }
        }

        /// <summary>
        /// Reads Global.Metadata. An empty value means an unregistered copy, so the key entry is
        /// shown; otherwise the colon-separated fields fill the license labels.
        /// </summary>
        private void CheckMetadata()
        {
            string metadata = Global.Metadata;
            if (String.IsNullOrEmpty(metadata))
            {
                pnLicenseInfo.Visible = false;
                lblLicenseStatus.Text = "This is an unregistered 30-day evaluation copy of the product.";
                pnEnterKey.Visible = true;
                ScriptManager.RegisterStartupScript(this, GetType(), "showTrialAlert",
                    "alert('This is an unregistered 30-day evaluation copy of the product.');", true);
            }
            else
            {
                lblLicenseStatus.Text = "Your copy of the product is registered. License data shown below:";

                string[] urlParts = metadata.Split(':');
                // Index 1 is the product name, 2 the version, 3 the license count and 4 the user
                // count. "-1" in either count means unlimited. Values are appended to the labels'
                // existing captions.
                lblProductName.Text += urlParts[1];
                lblProductVersion.Text += urlParts[2];
                lblLicenseCount.Text += urlParts[3] != "-1" ? urlParts[3] : "unlimited";
                lblUserCount.Text += urlParts[4] != "-1" ? urlParts[4] : "unlimited";

                pnLicenseInfo.Visible = true;
                pnEnterKey.Visible = false;

                // Example: a user count of 25 raises the alert once SessionCount reaches 26. "-1"
                // becomes Int32.MaxValue, which no int count can exceed. Nothing is checked when
                // the application has no SessionCount entry.
                if (Application["SessionCount"] != null)
                {
                    int sessionCount = (int)Application["SessionCount"];
                    int allowedUserCount = urlParts[4] != "-1" ? Int32.Parse(urlParts[4]) : Int32.MaxValue;
                    if (sessionCount > allowedUserCount)
                    {
                        ScriptManager.RegisterStartupScript(this, GetType(), "showUserCountAlert",
                            "alert('The number of users allowable under your license is exceeded. " +
                            "You should update your license that application could accept more users.');", true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the current configuration from Global into the settings controls. It is called on
        /// the first GET and after a failed save.
        /// </summary>
        private void FillSettings()
        {
            // load application security settings
            ddlAuthMode.Text = Global.AuthenticationMode.ToString();
            // A configured directory root selects the Active Directory option.
            rbActiveDirectory.Checked = !String.IsNullOrEmpty(Global.DirectoryRootInConfig);
            rbLocalComputer.Checked = !rbActiveDirectory.Checked;
            txtDirectoryRoot.Text = Global.DirectoryRootInConfig;

            // load application data storage settings
            txtFilesystemRoot.Text = Global.DataStoreRoot;
            txtFtpRoot.Text = Global.FtpStoreRoot;
            txtFtpHost.Text = Global.FtpHostName;

            // load operation account
            txtOperationAccountName.Text = Global.OperationUser;
            // the stored password is never sent to the browser: empty fields keep it
            txtOperationAccountPassword.Attributes.Add("value", String.Empty);
            txtOperationAccountPasswordConfirm.Attributes.Add("value", String.Empty);

            // load application user permissions settings
            cbAllowRegistration.Checked = Global.AllowRegistration;
            cbEnableFolderBrowser.Checked = Global.EnableFolderBrowser;
            cbAllowCreateFolders.Checked = Global.AllowCreateFolders;
            cbDeleteFtpDirectories.Checked = Global.DeleteFtpDirectories;
            cbDeleteFilesystemDirectories.Checked = Global.DeleteFilesystemDirectories;

            // determins whether the app process is running under specified operation account
            if (String.IsNullOrEmpty(txtOperationAccountName.Text))
            {
                // With no operation account set, the caption shows which process account runs the
                // application.
                lblAspNetAccount.Text = "*ASP.NET account: " + Global.ProcessUserName;
                lblAspNetAccount.Visible = true;
            }

            // disable operation account field on Windows Vista by default
            if (Environment.OSVersion.Version.Major >= 6)
            {
                pnOperationAccount.Enabled = false; 
                // Matches the impersonation advice that Page_Load gives for the same major
                // versions.
                lblUnableOperationAccount.Visible = true;
            }
        }

        /// <summary>
        /// Replaces the error text with the demo notice, explains the demo path rule next to the
        /// folder form, and disables admin editing and every settings control.
        /// </summary>
        private void DemoInit()
        {
            lblError.Text = "This is a demo version of the FTP2Web application, therefore some parameters are predefined and " +
                           "some features are disabled. Full version has no such limitations.";
            lblDemo.Visible = true;
            lblDemo.Text = "* In the demo physical path should start with " + Global.DemoStoreRoot;

            // disable edit for some components>
            pnAdmins.Enabled = pnToggleAddAdmin.Enabled
             = ddlAuthMode.Enabled = pnWinAuthSettings.Enabled = pnUserPermissionSettings.Enabled = pnDataStorageSettings.Enabled
             = pnOperationAccount.Enabled = btnSaveSettings.Enabled = false;
        }

        /// <summary>
        /// Enables or disables the four grids and their add links together, then asks each update
        /// panel to re-render so that a partial postback carries the change.
        /// </summary>
        private void SetEnableState(bool enabled)
        {
            pnAdmins.Enabled = pnToggleAddAdmin.Enabled = enabled;
            pnGroups.Enabled = pnToggleAddGroup.Enabled = enabled;
            pnUsers.Enabled = pnToggleAddUser.Enabled = enabled;
            pnFolders.Enabled = pnToggleAddFolder.Enabled = enabled;
            upAdmins.Update();
            upUsers.Update();
            upGroups.Update();
            upFolders.Update();
        }

        /// <summary>
        /// Shows an alert through a startup script. Single quotes are escaped for the JavaScript
        /// literal, so Can't becomes Can\'t, and null gives an empty alert. Every call uses the key
        /// "showMessage", so within one response only the first registered message appears.
        /// </summary>
        private void ShowMessage(string message)
        {
            ScriptManager.RegisterStartupScript(this, GetType(), "showMessage",
                String.Format("alert('{0}');", (message ?? String.Empty).Replace("'", "\\'")), true);
        }
        #endregion
    }
}
