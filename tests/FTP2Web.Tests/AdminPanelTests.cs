/*
 * Drives the admin panel end to end through a signed-in browser and checks the rendered HTML as
 * well as the effects on disk, on the virtual directory entries and in the config files. Each test
 * signs in as admin, then chains PostBack calls (to open a form or press a grid link) and Submit
 * calls (field name and value pairs, where a null value leaves a check box or list item
 * unchecked), so every step starts from the page the step before returned. AdminPanelTests share
 * one seeded site, so each of its tests works on names no other test uses. AdminConfigTests get a
 * site of their own because saving web.config makes it restart, and they wait or retry after each
 * save.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace FTP2Web.Tests
{
    /// <summary>
    /// A started site with the user "ann" (password "ann-pwd") in the group "team", and the demo accounts "TestUser1"
    /// and "Group1" with TestUser1's folder "DemoDocs".
    /// </summary>
    public sealed class AdminPanelSite : Site
    {
        /// <summary>
        /// The rows are written before the site starts, so every test in AdminPanelTests sees these
        /// accounts and this folder from the first request on.
        /// </summary>
        public AdminPanelSite() : base(s =>
        {
            s.AddRow("accounts.xml", "user", "name", "ann", "password", "ann-pwd");
            s.AddRow("accounts.xml", "user", "name", "TestUser1", "password", "demo-pwd");
            s.AddRow("accounts.xml", "group", "name", "team");
            s.AddRow("accounts.xml", "group", "name", "Group1");
            // The tests rely on this row making "ann" a member of "team": a per-user folder owned
            // by "team" is created for "ann" when she signs in, in
            // FolderIsAddedEditedAndDeletedAtACustomOrPerUserLocationWhoseRootExists.
            s.AddRow("accounts.xml", "membership", "userId", 1, "groupId", 1);
            // An empty location puts the folder at the default place under its owner;
            // DemoModeKeepsTheDemoAccountsAndFolders depends on this folder existing.
            s.AddRow("folders.xml", "folder", "name", "DemoDocs", "ownerName", "TestUser1", "creatorName", "admin", "location", "");
        })
        {
        }
    }

    /// <summary>
    /// A started site of its own for the jobs that rewrite web.config through the admin panel.
    /// </summary>
    public sealed class ConfigSite : Site
    {
    }

    /// <summary>
    /// xUnit builds one AdminPanelSite and hands the same instance to every test here, so changes
    /// one test makes stay visible to the others; tests therefore create and delete their own
    /// groups, users and folders under names unique to them.
    /// </summary>
    public class AdminPanelTests : IClassFixture<AdminPanelSite>
    {
        private readonly Site site;

        public AdminPanelTests(AdminPanelSite fixture)
        {
            site = fixture;
        }

        [Fact]
        public void GroupIsAddedWithMembersAndEdited()
        {
            Browser b;
            Page page = Open(out b);
            // A PostBack on the new-group link returns the empty group form that the next Submit
            // fills in.
            page = b.PostBack(page, "lbNewGroup", "");
            // Box finds the generated field name of the list item, and "ann" as its value ticks
            // that item, so the new group is saved with that member.
            page = b.Submit(page, "btnAddUpdateGroup", "txtNewGroupName", "crew",
                "txtNewGroupDescription", "Crew", Box(page, "cblAvailableUsers", "ann"), "ann");
            Assert.Contains("<td title=\"ann\">ann</td>", page.Row("gvGroups", "crew"));
            // Adding a group also creates a folder named after it under the data store root.
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "crew")));

            page = b.PostBack(page, page.Target("gvGroups", "crew", "lbSelect"), "");
            // Passing null for the box of "ann" unticks her while "TestUser1" is ticked, so the
            // edited row must list only the new member, followed by the new description.
            page = b.Submit(page, "btnAddUpdateGroup", "txtNewGroupDescription", "Crew 2", Box(page, "cblAvailableUsers", "ann"), null,
                Box(page, "cblAvailableUsers", "TestUser1"), "TestUser1");
            Assert.Contains("<td title=\"TestUser1\">TestUser1</td><td>Crew 2</td>", page.Row("gvGroups", "crew"));
        }

        [Fact]
        public void RenamedGroupTakesItsFoldersAlongAndDeletedGroupCleansThemUp()
        {
            Browser b;
            Page page = AddFolder(out b, "dev", "Src");
            page = b.PostBack(page, page.Target("gvGroups", "dev", "lbSelect"), "");
            // Only the name field is sent; the rest of the selected group's form keeps its posted
            // values.
            page = b.Submit(page, "btnAddUpdateGroup", "txtNewGroupName", "devs");
            Assert.Contains("<td>devs</td>", page.Row("gvFolders", "Src"));
            // After the rename, no entry may remain under the old group name, and the folder's
            // virtual directory must point into the renamed group's folder on disk.
            Assert.Null(site.Vdir("dev"));
            Assert.Equal(Path.Combine(site.DataStore, "devs", "Src"), Site.Prop(site.Vdir("devs", "Src"), "Path"));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "devs", "Src")));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "dev")));

            // Deleting the group must also drop its folders from the grid, its virtual directories
            // and its directory on disk.
            page = b.PostBack(page, page.Target("gvGroups", "devs", "lbDelete"), "");
            Assert.Equal("", page.Row("gvGroups", "devs"));
            Assert.Equal("", page.Row("gvFolders", "Src"));
            Assert.Null(site.Vdir("devs"));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "devs")));
        }

        [Fact]
        public void RenamedGroupTakesItsIis7VirtualDirectoriesAlong()
        {
            // Runs with the FTP store root switched to a web site root, which makes the panel
            // write virtual directories into applicationHost.config; the page is taken as ready
            // once it shows the new root, and the FTP root is put back afterwards.
            With("ftpStoreRoot", "IIS://localhost/W3SVC/1/Root", "IIS://localhost/MSFTPSVC/1/Root", p => p.Html.Contains("W3SVC/1/Root"), () =>
            {
                Browser b;
                // "opsx" starts with "ops" and is added first, so that renaming "ops" shows the
                // rewrite matches whole path segments: the "/opsx/Docs" entry must survive
                // unchanged.
                AddFolder(out b, "opsx", "Docs");
                Page page = AddFolder(out b, "ops", "Logs");
                string config = File.ReadAllText(Path.Combine(site.Run, "applicationHost.config"));
                Assert.Contains("path=\"/ops/Logs\"", config);
                Assert.Contains("<location path=\"Default Web Site/ops/Logs\">", config);

                page = b.PostBack(page, page.Target("gvGroups", "ops", "lbSelect"), "");
                b.Submit(page, "btnAddUpdateGroup", "txtNewGroupName", "sre");
                config = File.ReadAllText(Path.Combine(site.Run, "applicationHost.config"));
                Assert.Contains("<virtualDirectory path=\"/sre\" physicalPath=\"" + Path.Combine(site.DataStore, "sre") + "\"", config);
                Assert.Contains("<virtualDirectory path=\"/sre/Logs\" physicalPath=\"" + Path.Combine(site.DataStore, "sre", "Logs") + "\"", config);
                Assert.Contains("<location path=\"Default Web Site/sre/Logs\">", config);
                // Both the group's own path and every path below it must be renamed, with no
                // leftover in either form.
                Assert.DoesNotContain("\"/ops\"", config);
                Assert.DoesNotContain("/ops/", config);
                Assert.Contains("<virtualDirectory path=\"/opsx/Docs\" physicalPath=\"" + Path.Combine(site.DataStore, "opsx", "Docs") + "\"", config);
            });
        }

        [Fact]
        public void UserIsAddedEditedAndDeletedWithItsFolders()
        {
            Browser b;
            Page page = Open(out b);
            page = b.PostBack(page, "lbNewUser", "");
            // The password is typed twice, and the user joins "team" through its list box.
            page = b.Submit(page, "btnAddUpdateUser", "txtNewUserName", "carl", "txtNewUserPassword", "carl-pwd",
                "txtNewUserPasswordConfirm", "carl-pwd", Box(page, "cblAvailableGroups", "team"), "team");
            Assert.Contains("<td>team</td>", page.Row("gvUsers", "carl"));
            // Adding a user creates a folder named after the user under the data store root, just
            // as adding a group does.
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "carl")));

            page = b.PostBack(page, page.Target("gvUsers", "carl", "lbSelect"), "");
            // The rename, new password and swap of groups go in one Submit: "team" is unticked and
            // "Group1" ticked.
            page = b.Submit(page, "btnAddUpdateUser", "txtNewUserName", "carla", "txtNewUserPassword", "new-pwd", "txtNewUserPasswordConfirm", "new-pwd",
                Box(page, "cblAvailableGroups", "team"), null, Box(page, "cblAvailableGroups", "Group1"), "Group1");
            Assert.Contains("<td>Group1</td>", page.Row("gvUsers", "carla"));
            Page user;
            // Signing in with the new name and password proves that both were saved; a user lands
            // on Default.aspx, not the admin panel.
            site.SignIn("carla", "new-pwd", out user);
            Assert.EndsWith("/Default.aspx", user.Url);

            // The new folder belongs to the renamed user, so deleting that user must remove it
            // from the grid, from IIS and from disk too.
            page = b.Submit(b.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", "CarlDocs", "ddlAvailableOwners", "carla");
            Assert.NotNull(site.Vdir("carla", "CarlDocs"));
            page = b.PostBack(page, page.Target("gvUsers", "carla", "lbDelete"), "");
            Assert.Equal("", page.Row("gvUsers", "carla"));
            Assert.Equal("", page.Row("gvFolders", "CarlDocs"));
            Assert.Null(site.Vdir("carla"));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "carla")));
        }

        [Fact]
        public void PasswordsAreShownAndHidden()
        {
            Browser b;
            Page page = Open(out b);
            // Passwords are masked in the grid by default.
            Assert.Contains("<td>************</td>", page.Row("gvUsers", "ann"));
            // The image button is pressed by posting its .x coordinate field; pressing it again
            // hides the passwords again, so the test ends in the state it began with.
            page = b.Submit(page, "gvUsers$ctl01$ibtnShowPasswords.x");
            Assert.Contains("<td>ann-pwd</td>", page.Row("gvUsers", "ann"));
            Assert.Contains("hidepasswords.gif", page.Html);
            page = b.Submit(page, "gvUsers$ctl01$ibtnShowPasswords.x");
            Assert.Contains("<td>************</td>", page.Row("gvUsers", "ann"));
        }

        [Fact]
        public void FolderIsAddedConcealedReadOnlyEditedAndDeleted()
        {
            Browser b;
            Page page = Open(out b);
            // A null for cbAllowWrite makes the folder read-only, and "on" for cbConcealFtpName
            // hides its real name from FTP.
            page = b.Submit(b.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", "Plans", "ddlAvailableOwners", "team",
                "cbAllowWrite", null, "cbConcealFtpName", "on");
            string path = Path.Combine(site.DataStore, "team", "Plans");
            // The concealed entry can't be found by folder name, so it is looked up by its
            // physical path among the group's entries.
            XElement vdir = site.Vdir("team").Elements("entry").Single(e => Site.Prop(e, "Path") == path);
            string ftpName = (string)vdir.Attribute("name");
            // Throws, and fails the test, unless the concealed FTP name is a GUID.
            Guid.Parse(ftpName);
            // Access flags are "1" while write is unticked and "3" once it is ticked.
            Assert.Equal("1", Site.Prop(vdir, "AccessFlags"));
            // The grid's FTP link uses the concealed name, not the folder name.
            Assert.Contains("ftp://127.0.0.1/team/" + ftpName + "/", page.Row("gvFolders", "Plans"));

            // Names are compared without regard to case, so "PLANS" clashes with "Plans".
            page = b.Submit(b.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", "PLANS", "cbConcealFtpName", null);
            Assert.Contains("This name is already in use.", page.Html);

            page = b.PostBack(page, page.Target("gvFolders", "Plans", "lbSelect"), "");
            // The rename moves the directory on disk, but the virtual directory keeps its GUID
            // name; only its path and its flags change.
            page = b.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "Goals", "cbAllowWrite", "on");
            Assert.False(Directory.Exists(path));
            Assert.Equal(Path.Combine(site.DataStore, "team", "Goals"), Site.Prop(site.Vdir("team", ftpName), "Path"));
            Assert.Equal("3", Site.Prop(site.Vdir("team", ftpName), "AccessFlags"));

            page = b.PostBack(page, page.Target("gvFolders", "Goals", "lbDelete"), "");
            Assert.Equal("", page.Row("gvFolders", "Goals"));
            Assert.Null(site.Vdir("team", ftpName));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "team", "Goals")));
        }

        [Fact]
        public void FolderIsAddedEditedAndDeletedAtACustomOrPerUserLocationWhoseRootExists()
        {
            Browser b;
            Page page = Open(out b);
            page = b.PostBack(page, "lbNewFolder", "");
            // A drive whose root does not exist is refused before anything is created.
            page = b.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "Far", "ddlAvailableOwners", "ann", "Location", "rbCustomLocation",
                "txtNewFolderLocation", @"Q:\nowhere");
            Assert.Contains("The root of the physical path does not exist.", page.Html);

            string custom = Path.Combine(site.Run, "custom", "far");
            // Only the location is sent again; the name and owner from the refused form are posted
            // back with it.
            page = b.Submit(page, "btnAddUpdateFolder", "txtNewFolderLocation", custom);
            Assert.True(Directory.Exists(custom));
            Assert.Equal(custom, Site.Prop(site.Vdir("ann", "Far"), "Path"));

            // %username% makes the location per-user: nothing is made for the owning group itself
            // or on disk until a member signs in.
            page = b.Submit(b.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", "Mine", "ddlAvailableOwners", "team",
                "Location", "rbCustomLocation", "txtNewFolderLocation", Path.Combine(site.Run, "homes", "%username%"));
            Assert.Contains("<td>team</td>", page.Row("gvFolders", "Mine"));
            Assert.Null(site.Vdir("team", "Mine"));
            Assert.False(Directory.Exists(Path.Combine(site.Run, "homes")));

            Page user;
            site.SignIn("ann", "ann-pwd", out user);
            // Signing in as a member of "team" creates that member's home directory.
            Assert.True(Directory.Exists(Path.Combine(site.Run, "homes", "ann")));
            page = b.PostBack(page, page.Target("gvFolders", "Mine", "lbSelect"), "");
            page = b.Submit(page, "btnAddUpdateFolder", "txtNewFolderDescription", "Homes of the members");
            Assert.Contains("Homes of the members", page.Row("gvFolders", "Mine"));
            // Editing the folder as admin must not create a home or virtual directory for "admin",
            // while the member's entry stays.
            Assert.Null(site.Vdir("admin"));
            Assert.False(Directory.Exists(Path.Combine(site.Run, "homes", "admin")));
            Assert.NotNull(site.Vdir("ann", "Mine"));

            page = b.PostBack(page, page.Target("gvFolders", "Mine", "lbSelect"), "");
            // Changing the owner moves the per-user virtual directory from the old owner to the
            // new one.
            page = b.Submit(page, "btnAddUpdateFolder", "ddlAvailableOwners", "TestUser1");
            Assert.Null(site.Vdir("ann", "Mine"));
            Assert.NotNull(site.Vdir("TestUser1", "Mine"));
            b.PostBack(page, page.Target("gvFolders", "Mine", "lbDelete"), "");
            Assert.Null(site.Vdir("TestUser1", "Mine"));
        }

        [Fact]
        public void SettingsAreShownAndAMissingDataStoreOrFtpRootIsRefused()
        {
            Browser b;
            Page page = Open(out b);
            // The settings form shows the current data store root and FTP root.
            Assert.Contains("value=\"" + site.DataStore + "\"", page.Html);
            Assert.Contains("value=\"IIS://localhost/MSFTPSVC/1/Root\"", page.Html);
            string config = File.ReadAllText(Path.Combine(site.Root, "web.config"));
            // Each refused save sends only the field being tested; web.config is read first so the
            // final check can prove that neither refused save wrote to it.
            page = b.Submit(page, "btnSaveSettings", "txtFilesystemRoot", Path.Combine(site.Run, "missing"));
            Assert.Contains("The data store root does not exist.", page.Html);
            page = b.Submit(page, "btnSaveSettings", "txtFtpRoot", "IIS://localhost/MSFTPSVC/7/Root");
            Assert.Contains("The FTP root does not exist in IIS.", page.Html);
            Assert.Equal(config, File.ReadAllText(Path.Combine(site.Root, "web.config")));
        }

        [Fact]
        public void MissingDataStoreRootIsMarkedAndDisablesTheAccountAndFolderPanels()
        {
            // Points the data store root at a directory that doesn't exist, waits for the page to
            // report errors, and restores the real root afterwards.
            With("dataStoreRoot", Path.Combine(site.Run, "missing"), site.DataStore, p => p.Html.Contains("Some errors are detected"), () =>
            {
                Browser b;
                Page page = Open(out b);
                // The faulty field is marked with a light red background, and the account and
                // folder panels are rendered disabled.
                Assert.Matches("txtFilesystemRoot\"[^>]*background-color:#FFE8E8", page.Html);
                Assert.Contains("<div id=\"pnError\" class=\"panel\" style=\"display:block\">", page.Html);
                foreach (string panel in new[] { "pnAdmins", "pnGroups", "pnUsers", "pnFolders", "pnToggleAddFolder" })
                    Assert.Contains("<div id=\"" + panel + "\" class=\"aspNetDisabled\">", page.Html);
            });
        }

        [Fact]
        public void OperationAccountThatCannotLogOnIsMarked()
        {
            // Stores an encrypted, hex-encoded password so that the operation account has a
            // password to try; it is cleared again at the end.
            site.SetSetting("operationAccountPassword", HexEncoding.ToString(new Cryptor().EncryptString("ops-pwd")));
            // An account name that can't log on must be marked on the page, and the password must
            // never appear in the HTML.
            With("operationAccountName", "ftpops", "", p => p.Html.Contains("Some errors are detected"), () =>
            {
                Browser b;
                Page page = Open(out b);
                Assert.Matches("txtOperationAccountName\"[^>]*background-color:#FFE8E8", page.Html);
                Assert.DoesNotContain("ops-pwd", page.Html);
            });
            site.SetSetting("operationAccountPassword", "");
        }

        [Fact]
        public void UnregisteredCopyAlertsAndAWrongKeyIsRefused()
        {
            Browser b;
            Page page = Open(out b);
            Assert.Contains("alert('This is an unregistered 30-day evaluation copy of the product.')", page.Html);
            // A key in the right shape but not valid is refused, and the copy stays unregistered.
            page = b.Submit(page, "btnRegister", "txtLicenseKey", "0123456789ABCDEF0123456789ABCDEF");
            Assert.Contains("The license key is not valid.", page.Html);
            Assert.Contains("This is an unregistered 30-day evaluation copy", page.Html);
        }

        [Fact]
        public void DemoModeKeepsTheDemoAccountsAndFolders()
        {
            // In demo mode, deleting the seeded user, group or folder is refused with an alert,
            // and all three rows must remain.
            With("demoMode", "True", "False", p => p.Html.Contains("This is a demo version"), () =>
            {
                Browser b;
                Page page = Open(out b);
                page = b.PostBack(page, page.Target("gvUsers", "TestUser1", "lbDelete"), "");
                Assert.Contains("alert('In the demo version you cannot delete this user.')", page.Html);
                page = b.PostBack(page, page.Target("gvGroups", "Group1", "lbDelete"), "");
                Assert.Contains("alert('In the demo version you cannot delete this group.')", page.Html);
                page = b.PostBack(page, page.Target("gvFolders", "DemoDocs", "lbDelete"), "");
                Assert.Contains("alert('In the demo version you cannot delete this folder.')", page.Html);
                Assert.NotEqual("", page.Row("gvUsers", "TestUser1"));
                Assert.NotEqual("", page.Row("gvGroups", "Group1"));
                Assert.NotEqual("", page.Row("gvFolders", "DemoDocs"));
            });
        }

        /// <summary>
        /// Signs in as the built-in admin and returns the browser that holds the session, together
        /// with the page it landed on.
        /// </summary>
        private Page Open(out Browser browser)
        {
            Page page;
            browser = site.SignIn("admin", "ftp2web", out page);
            return page;
        }

        /// <summary>
        /// Adds a group and a folder of it at the default location.
        /// </summary>
        private Page AddFolder(out Browser b, string group, string folder)
        {
            Page page = Open(out b);
            page = b.Submit(b.PostBack(page, "lbNewGroup", ""), "btnAddUpdateGroup", "txtNewGroupName", group);
            return b.Submit(b.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", folder, "ddlAvailableOwners", group,
                "cbConcealFtpName", null);
        }

        /// <summary>
        /// Runs a check as admin while a setting has another value (shows tells when the site has restarted with it).
        /// </summary>
        private void With(string key, string value, string restore, Func<Page, bool> shows, Action check)
        {
            Browser b;
            // The lambda assigns the local b on every call, so each sign-in done while waiting for
            // the restart gets a fresh browser; the check ignores the page passed to it and opens
            // its own.
            site.With(key, value, restore, () => Open(out b), shows, p => check());
        }

        /// <summary>
        /// The field name of a check box list's item.
        /// </summary>
        private static string Box(Page page, string list, string item)
        {
            // Finds the input whose name is the list name plus "$" and a number and whose value is
            // the item, then returns that name; with no match, Groups[1].Value is "", and the
            // field sent has an empty name.
            return Regex.Match(page.Html, "name=\"(" + list + @"\$\d+)""[^>]*value=""" + item + "\"").Groups[1].Value;
        }

    }

    /// <summary>
    /// Jobs that save web.config (the site restarts after it: each waits a moment after saving).
    /// </summary>
    public class AdminConfigTests : IClassFixture<ConfigSite>
    {
        /// <summary>
        /// One ConfigSite is shared by these tests, so each one leaves web.config as it found it or
        /// adds only accounts it deletes again.
        /// </summary>
        private readonly Site site;

        public AdminConfigTests(ConfigSite fixture)
        {
            site = fixture;
        }

        [Fact]
        public void AdminIsAddedSignsInChangesItsPasswordAndIsDeleted()
        {
            Page page;
            Browser admin = site.SignIn("admin", "ftp2web", out page);
            // The signed-in admin's own row shows a disabled delete icon.
            Assert.Contains("deletedisabled.gif", page.Row("gvAdmins", "admin"));
            page = admin.Submit(admin.PostBack(page, "lbNewAdmin", ""), "btnAddUpdateAdmin", "txtNewAdminName", "Boss",
                "txtNewAdminPassword", "boss-pwd", "txtNewAdminPasswordConfirm", "boss-pwd");
            // Saving an admin rewrites web.config, so the test waits and then loads a fresh panel
            // before posting again.
            Thread.Sleep(2500);
            page = admin.Submit(admin.PostBack(admin.Get("AdminPanel.aspx"), "lbNewAdmin", ""), "btnAddUpdateAdmin", "txtNewAdminName", "BOSS",
                "txtNewAdminPassword", "other-pwd", "txtNewAdminPasswordConfirm", "other-pwd");
            // Admin names are also compared without regard to case.
            Assert.Contains("This name is already in use.", page.Html);

            Browser boss = site.SignIn("Boss", "boss-pwd", out page);
            Assert.EndsWith("/AdminPanel.aspx", page.Url);
            page = boss.PostBack(page, page.Target("gvAdmins", "boss", "lbSelect"), "");
            // After an admin is selected, opening the new-admin form must clear the name and
            // password fields and leave them editable.
            Assert.DoesNotMatch("name=\"txtNewAdmin(Name|Password)\"[^>]*(readonly|value=\"[^\"])", boss.PostBack(page, "lbNewAdmin", "").Html);
            // Signs in with the new password after the save, which proves that an admin can change
            // its own password.
            boss.Submit(page, "btnAddUpdateAdmin", "txtNewAdminPassword", "new-pwd", "txtNewAdminPasswordConfirm", "new-pwd");
            Thread.Sleep(2500);
            site.SignIn("boss", "new-pwd", out page);
            Assert.EndsWith("/AdminPanel.aspx", page.Url);

            page = admin.Get("AdminPanel.aspx");
            admin.PostBack(page, page.Target("gvAdmins", "boss", "lbDelete"), "");
            Thread.Sleep(2500);
            // The deleted admin is gone from the grid and can no longer sign in.
            Assert.Equal("", admin.Get("AdminPanel.aspx").Row("gvAdmins", "boss"));
            site.SignIn("boss", "new-pwd", out page);
            Assert.Contains("Wrong user name or password.", page.Html);
        }

        [Fact]
        public void AdminIsAddedUnderTheClearPasswordFormat()
        {
            string config = Path.Combine(site.Root, "web.config");
            string saved = File.ReadAllText(config);
            // Switches the password format to plain text and the stored admin value to a known
            // plain password, so the admin can sign in under that format.
            File.WriteAllText(config, saved.Replace("\"SHA1\"", "\"Clear\"").Replace("FA885E4C64BD4942912BBA76143BD1999673A926", "clear-pwd"));
            try
            {
                Thread.Sleep(2500);
                Browser admin = null;
                // Keeps signing in until the restarted site accepts the plain password and lands
                // on the admin panel.
                Page page = Site.Until(() => { Page p; admin = site.SignIn("admin", "clear-pwd", out p); return p; },
                    p => p.Url.EndsWith("/AdminPanel.aspx"));
                admin.Submit(admin.PostBack(page, "lbNewAdmin", ""), "btnAddUpdateAdmin", "txtNewAdminName", "Clara",
                    "txtNewAdminPassword", "clara-pwd", "txtNewAdminPasswordConfirm", "clara-pwd");
                // Under the plain-text format, a new admin's password must be written to
                // web.config as typed.
                Assert.Contains("password=\"clara-pwd\"", File.ReadAllText(config));
                Thread.Sleep(2500);
                Assert.EndsWith("/AdminPanel.aspx", SignIn("clara", "clara-pwd").Url);
            }
            finally
            {
                // Restores the saved web.config even if a check fails, then waits until the admin
                // can sign in again, so the later tests in this class start from the original
                // config.
                File.WriteAllText(config, saved);
                Thread.Sleep(2500);
                Site.Until(() => SignIn("admin", "ftp2web"), p => p.Url.EndsWith("/AdminPanel.aspx"));
            }
        }

        private Page SignIn(string name, string password)
        {
            Page page;
            site.SignIn(name, password, out page);
            return page;
        }

        [Fact]
        public void SettingsAreSavedToWebConfigAndTheSignInStays()
        {
            Page page;
            Browser admin = site.SignIn("admin", "ftp2web", out page);
            // Saves a host name and unticks registration in one submit.
            page = admin.Submit(page, "btnSaveSettings", "txtFtpHost", "ftp.example.com", "cbAllowRegistration", null);
            Assert.Contains("The settings are saved.", page.Html);
            string config = File.ReadAllText(Path.Combine(site.Root, "web.config"));
            Assert.Contains("key=\"ftpHostName\" value=\"ftp.example.com\"", config);
            Assert.Contains("key=\"allowRegistration\" value=\"False\"", config);
            // Saving the settings must keep the admin accounts in web.config.
            Assert.Contains("<user name=\"admin\"", config);

            // After the restart that the save causes, the same browser is still signed in and sees
            // the saved value, and a fresh sign-in still works.
            Thread.Sleep(2500);
            page = admin.Get("AdminPanel.aspx");
            Assert.EndsWith("/AdminPanel.aspx", page.Url);
            Assert.Contains("value=\"ftp.example.com\"", page.Html);
            site.SignIn("admin", "ftp2web", out page);
            Assert.EndsWith("/AdminPanel.aspx", page.Url);
        }
    }
}
