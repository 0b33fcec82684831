using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FTP2Web.Tests
{
    /// <summary>
    /// A started site with user "ann" of group "team" (its folder "teamdocs" by bob), ann's per-user folder "home"
    /// (data store's homes/%username%) made by the admin, zed's folder "zedfiles" and a user "gone".
    /// </summary>
    public sealed class UserPanelSite : Site
    {
        public UserPanelSite() : base(s =>
        {
            s.AddRow("accounts.xml", "group", "name", "team");
            s.AddRow("accounts.xml", "user", "name", "ann", "password", "ann-pwd");
            s.AddRow("accounts.xml", "user", "name", "gone", "password", "gone-pwd");
            // Links user id 1 to group id 1; the tests expect ann to see team's folders, so these
            // ids must be ann's and team's.
            s.AddRow("accounts.xml", "membership", "userId", 1, "groupId", 1);
            s.AddRow("folders.xml", "folder", "name", "teamdocs", "ownerName", "team", "creatorName", "bob", "location", "");
            s.AddRow("folders.xml", "folder", "name", "zedfiles", "ownerName", "zed", "creatorName", "zed", "location", "");
            // The location holds a %username% placeholder, which the first test expects resolved
            // to homes/ann for ann.
            s.AddRow("folders.xml", "folder", "name", "home", "ownerName", "ann", "creatorName", "admin",
                "location", Path.Combine(s.DataStore, "homes", "%username%"));
        })
        {
        }
    }

    public class UserPanelTests : IClassFixture<UserPanelSite>
    {
        private readonly Site site;

        public UserPanelTests(UserPanelSite fixture)
        {
            site = fixture;
        }

        [Fact]
        public void UserSeesItsOwnAndItsGroupsFoldersWithFtpLinks()
        {
            Browser browser;
            Page page = SignIn(out browser);
            Assert.Contains("<td>teamdocs</td>", page.Html);
            Assert.Contains("<td>home</td>", page.Html);
            // zed's folder belongs to neither ann nor team, so it is not listed.
            Assert.DoesNotContain("zedfiles", page.Html);
            Assert.Contains("href=\"ftp://127.0.0.1/team/teamdocs/\"", page.Html);
            // The per-user folder's FTP directory sits under ann, its Path is the template with
            // ann filled in, and that folder exists.
            Assert.Equal(Path.Combine(site.DataStore, "homes", "ann"), Site.Prop(site.Vdir("ann", "home"), "Path"));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "homes", "ann")));
        }

        [Fact]
        public void AddingAGroupFolderMakesItsDataFolderAndFtpDirectory()
        {
            Browser browser;
            Page page = NewFolder(out browser);
            // A null value removes the conceal box from the posted fields, as if it were
            // unchecked.
            browser.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "Reports", "ddlAvailableOwners", "team", "cbConcealFtpName", null);
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "team", "Reports")));
            // The new FTP directory's IPSecurity property lists the loopback address with an
            // all-ones mask.
            Assert.Contains("127.0.0.1, 255.255.255.255", Site.Prop(site.Vdir("team", "Reports"), "IPSecurity"));

            // The same name in upper case is refused, so folder names compare without regard to
            // case.
            page = browser.Submit(browser.PostBack(page, "lbNewFolder", ""), "btnAddUpdateFolder", "txtNewFolderName", "REPORTS",
                "ddlAvailableOwners", "team");
            Assert.Contains("A folder with this name exists.", page.Html);
            // Resubmitting the refused form with only a new name keeps its other fields, including
            // the team owner.
            browser.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "Minutes");
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "team", "Minutes")));
        }

        [Fact]
        public void UserEditsAndDeletesOnlyFoldersItCreated()
        {
            Browser browser;
            Page page = NewFolder(out browser);
            // Finds the R&D row's image button whose name ends in ctl01 and adds .x so Submit
            // posts an image click; it reads page when called, so it uses the latest page.
            Func<string> edit = () => Regex.Match(page.Row("gvFolders", "R&D"), "name=\"([^\"]*ctl01)\"").Groups[1].Value + ".x";
            page = browser.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "R&D");
            // With no owner chosen, the folder goes under ann. Opening the editor and saving it
            // unchanged keeps it there.
            page = browser.Submit(browser.Submit(page, edit()), "btnAddUpdateFolder");
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "ann", "R&D")));
            page = browser.Submit(page, edit());
            // Renaming moves the data folder and replaces the FTP directory, so the old name has
            // neither.
            page = browser.Submit(page, "btnAddUpdateFolder", "txtNewFolderName", "Final");
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "ann", "R&D")));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "ann", "Final")));
            Assert.Null(site.Vdir("ann", "R&D"));
            Assert.Equal(Path.Combine(site.DataStore, "ann", "Final"), Site.Prop(site.Vdir("ann", "Final"), "Path"));

            // Folders ann did not create show disabled edit and delete icons and have no Delete
            // postback.
            foreach (string other in new[] { "teamdocs", "home" })
            {
                Assert.Contains("deletedisabled.gif", page.Row("gvFolders", other));
                Assert.Contains("foldereditdisabled.gif", page.Row("gvFolders", other));
                Assert.DoesNotContain("Delete$", page.Row("gvFolders", other));
            }
            // The Delete$n argument comes from the row's own link and is posted to the grid, as a
            // click would post it.
            page = browser.PostBack(page, "gvFolders", Regex.Match(page.Row("gvFolders", "Final"), @"Delete\$\d+").Value);
            Assert.Equal("", page.Row("gvFolders", "Final"));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "ann", "Final")));
            Assert.Null(site.Vdir("ann", "Final"));
        }

        [Fact]
        public void BrowseShowsTheFolderAsTreeAndFileList()
        {
            // The é and & in these names test HTML encoding in the tree, the file list and the
            // error text.
            string folder = Path.Combine(site.DataStore, "team", "teamdocs");
            Directory.CreateDirectory(Path.Combine(folder, "Café&Co"));
            File.WriteAllText(Path.Combine(folder, "Café&Co", "inner.txt"), "1");
            File.WriteAllText(Path.Combine(folder, "top.txt"), "1");
            Browser browser;
            Page page = SignIn(out browser);
            page = browser.Submit(page, Regex.Match(page.Row("gvFolders", "teamdocs"), "name=\"([^\"]*ibtnBrowseFolder)\"").Groups[1].Value + ".x");
            Assert.Matches("tvFileList[^>]*>teamdocs</a>", page.Html);
            Assert.Matches("tvFileList[^>]*>Café&Co</a>", page.Html);
            Assert.Contains("top.txt", page.Html);

            // Selecting a subfolder row lists only its files; the icon of the [..] row goes back
            // up.
            page = browser.PostBack(page, "gvFileList", Regex.Match(page.Row("gvFileList", "Café&Co"), @"Select\$\d+").Value);
            Assert.Contains("inner.txt", page.Html);
            Assert.DoesNotContain("top.txt", page.Html);
            page = browser.Submit(page, Regex.Match(page.Row("gvFileList", "[..]"), "name=\"([^\"]*imgIcon)\"").Groups[1].Value + ".x");
            Assert.Contains("top.txt", page.Html);

            // A file written on disk shows after the refresh button is pressed.
            File.WriteAllText(Path.Combine(folder, "new.txt"), "1");
            page = browser.Submit(page, "ibtnRefreshFileBrowser.x");
            Assert.Contains("new.txt", page.Html);

            // The select argument is taken before the subfolder is deleted, so the async postback
            // asks for a folder that is gone. The delta reports error 500 and shows & only as
            // &amp;.
            string select = Regex.Match(page.Row("gvFileList", "Café&Co"), @"Select\$\d+").Value;
            Directory.Delete(Path.Combine(folder, "Café&Co"), true);
            Page error = browser.AsyncPostBack(page, "upFolders", "gvFileList", select);
            Assert.Contains("|error|500|", error.Html);
            Assert.Contains("&amp;Co", error.Html);
            Assert.DoesNotContain("&Co", error.Html.Replace("&amp;Co", ""));
            // The close link, posted from the page before the error, removes the file list.
            page = browser.PostBack(page, "lbClose", "");
            Assert.DoesNotContain("gvFileList", page.Html);
        }

        [Fact]
        public void WithoutAllowCreateFoldersThereIsNoNewFolderLink()
        {
            Assert.DoesNotContain("lbNewFolder", With("allowCreateFolders", "False", "True", p => !p.Html.Contains("lbNewFolder")).Html);
        }

        [Fact]
        public void WithoutTheFolderBrowserTheBrowseColumnIsHidden()
        {
            Assert.DoesNotContain("ibtnBrowseFolder", With("enableFolderBrowser", "False", "True", p => !p.Html.Contains("ibtnBrowseFolder")).Html);
        }

        [Fact]
        public void DemoModeShowsItsMessage()
        {
            Assert.Contains("This is a demo version", With("demoMode", "True", "False", p => p.Html.Contains("This is a demo version")).Html);
        }

        [Fact]
        public void AnErrorOnFirstLoadShowsOnTheErrorPageAndIsLogged()
        {
            Page page = With("ftpStoreRoot", "IIS://localhost/MSFTPSVC/7/Root", "IIS://localhost/MSFTPSVC/1/Root",
                p => p.Url.Contains("Error.aspx"));
            Assert.EndsWith("/Error.aspx", page.Url);
            Assert.Contains("MSFTPSVC/7/Root does not exist", page.Html);
            Assert.Contains("MSFTPSVC/7/Root does not exist", File.ReadAllText(Path.Combine(site.Root, "exceptions.xml")));
        }

        [Fact]
        public void SignedInUserWhoseAccountIsGoneIsDenied()
        {
            Page page;
            Browser browser = site.SignIn("gone", "gone-pwd", out page);
            Assert.EndsWith("/Default.aspx", page.Url);
            string accounts = Path.Combine(site.Root, "App_Data", "accounts.xml");
            // Renaming gone's row takes the account away while its browser stays signed in.
            File.WriteAllText(accounts, File.ReadAllText(accounts).Replace("<name>gone</name>", "<name>went</name>"));
            // SetSetting rewrites web.config, which restarts the site, so the changed file is read
            // again.
            site.SetSetting("demoMode", "False");
            // Default.aspx is retried until it ends on the error page with cause denyaccess.
            page = Site.Until(() => browser.Get("Default.aspx"), p => p.Url.Contains("Error.aspx"));
            Assert.EndsWith("/Error.aspx?cause=denyaccess", page.Url);
            Assert.Contains("You have no access to the application.", page.Html);
        }

        private Page SignIn(out Browser browser)
        {
            Page page;
            browser = site.SignIn("ann", "ann-pwd", out page);
            return page;
        }

        private Page NewFolder(out Browser browser)
        {
            Page page = SignIn(out browser);
            // The new-folder link is a postback, so this returns the panel with the folder form
            // open.
            return browser.PostBack(page, "lbNewFolder", "");
        }

        /// <summary>
        /// Ann's first page while a setting has another value (shows tells when the site has restarted with it).
        /// </summary>
        private Page With(string key, string value, string restore, Func<Page, bool> shows)
        {
            Browser browser;
            Page page = null;
            // Each open signs in again through a new browser, and check only keeps the page.
            // Restoring waits until shows turns false, so shows must tell the changed page apart.
            site.With(key, value, restore, () => SignIn(out browser), shows, p => page = p);
            return page;
        }
    }
}
