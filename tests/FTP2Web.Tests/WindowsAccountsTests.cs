using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Xunit;

namespace FTP2Web.Tests
{
    /// <summary>
    /// A copy of the site laid out as ./serve does, its web.config switched to Windows authentication, hosted in
    /// this process by ASP.NET's hosting; the ADSI stand-in's file (adsi.xml) and the data store are in its folder.
    /// The Windows account database starts with the user "guest" in the group "Guests", and the group "Users".
    /// </summary>
    public sealed class WindowsSite : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture keeps concurrent runs apart, and Dispose removes all of it.
        /// </summary>
        public readonly string Run = Path.Combine(Path.GetTempPath(), "ftp2web-" + Guid.NewGuid().ToString("N"));
        public readonly string DataStore;
        public readonly SiteDomain Domain;

        public WindowsSite()
        {
            string root = Path.Combine(Run, "site");
            DataStore = Path.Combine(Run, "data");
            // Waiting for exit ensures the site is fully laid out before its web.config is edited.
            using (Process serve = Site.Serve(Run, 0, 0, true)) serve.WaitForExit();
            string config = Path.Combine(root, "web.config");
            // Only this exact opening tag is replaced. If web.config spells it differently, the
            // site stays on Forms and the NTAccountManager assertion fails.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<authentication mode=\"Forms\">", "<authentication mode=\"Windows\">"));
            string assembly = typeof(SiteDomain).Assembly.Location;
            // The hosted AppDomain loads SiteDomain from the site's bin folder, so this assembly
            // must be copied there first.
            File.Copy(assembly, Path.Combine(root, "bin", Path.GetFileName(assembly)), true);
            // The returned object is a proxy, and every call on it runs inside the hosted site.
            Domain = (SiteDomain)ApplicationHost.CreateApplicationHost(typeof(SiteDomain), "/", root);
            Domain.Seed();
        }

        /// <summary>
        /// The password hash the ADSI stand-in keeps for a user in its file.
        /// </summary>
        public string PasswordHash(string user)
        {
            return Site.Prop(Site.Adsi(Run).Descendants("entry").Single(e => (string)e.Attribute("name") == user && (string)e.Attribute("class") == "user"), "PasswordHash");
        }

        public void Dispose()
        {
            // Files may still be held open by the hosted domain. An IOException is ignored so that
            // cleanup never fails the run.
            try { Directory.Delete(Run, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Runs in the hosted site's AppDomain: calls Global as a request of the site would, returns plain data.
    /// </summary>
    public sealed class SiteDomain : MarshalByRefObject
    {
        /// <summary>
        /// A null lease keeps the proxy alive for the whole fixture. Without it, calls after the
        /// default lease expires would throw RemotingException.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs a job with a request context (Global's static constructor maps paths through it).
        /// </summary>
        private static T Call<T>(Func<T> job)
        {
            // Each call replaces HttpContext.Current with a new one, and the StringWriter discards
            // any response output.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("Default.aspx", "", new StringWriter()));
            return job();
        }

        private static List<string> List(string names)
        {
            // An empty string gives an empty list. Entries are not trimmed, so "lou, lia" yields
            // "lou" and " lia".
            return names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void Seed()
        {
            Call(() =>
            {
                // Both the user and the group are committed before the Invoke call below, because
                // the Add call takes the user's path.
                DirectoryEntry root = new DirectoryEntry(Global.DirectoryRoot), user = root.Children.Add("guest", "user"), group = root.Children.Add("Guests", "group");
                user.CommitChanges();
                group.CommitChanges();
                root.Children.Add("Users", "group").CommitChanges();
                group.Invoke("Add", user.Path);
                return 0;
            });
        }

        public string Manager() { return Call(() => Global.AccountManager.GetType().Name); }

        /// <summary>"name: groups" of each user and "name: members" of each group, in the order listed.</summary>
        public string[] Accounts()
        {
            return Call(() => Global.AccountManager.GetUsers().Select(u => u.Name + ": " + u.Groups)
                .Concat(Global.AccountManager.GetGroups().Select(g => g.Name + ": " + g.Users)).ToArray());
        }

        public void AddUser(string name, string password, string groups)
        {
            Call(() => { Global.AccountManager.AddUser(new UserAccount(0, name, password, List(groups))); return 0; });
        }

        public void AddGroup(string name, string users)
        {
            Call(() => { Global.AccountManager.AddGroup(new GroupAccount(0, name, "", List(users))); return 0; });
        }

        /// <summary>Updates a user, found by its name, as the admin panel does (by its path).</summary>
        public void UpdateUser(string name, string newName, string password, string groups)
        {
            // The user is looked up by its old name to get its path. The update is keyed by path,
            // which lets the name change.
            Call(() => { Global.AccountManager.UpdateUser(new UserAccount(Global.AccountManager.GetUser(name).Path, newName, password, List(groups))); return 0; });
        }

        public void DeleteUser(string name)
        {
            // Only the path and the name are set, and the password and groups are null.
            Call(() => { Global.AccountManager.DeleteUser(new UserAccount(Global.AccountManager.GetUser(name).Path, name, null, null)); return 0; });
        }

        public void AddFolder(string owner, string name)
        {
            Call(() => { Global.FolderManager.AddFolder(new FtpFolder(0, name, "", owner, null, "", "admin", true, true)); return 0; });
        }

        /// <summary>The names of the folders of an owner in folders.xml.</summary>
        public string Folders(string owner)
        {
            return Call(() => String.Join(",", Global.FolderManager.GetFolders(owner, null).Select(f => f.Name)));
        }

        /// <summary>The physical path of an FTP virtual directory below the FTP store root, or null.</summary>
        public string FtpPath(string vpath)
        {
            // Exists is checked first, so a missing entry gives null rather than failing when its
            // properties are read.
            return Call(() => DirectoryEntry.Exists(Global.FtpStoreRoot + vpath) ? (string)new DirectoryEntry(Global.FtpStoreRoot + vpath).Properties["Path"].Value : null);
        }
    }

    /// <summary>
    /// One site is shared by every test in this class, so each test uses account names of its own.
    /// </summary>
    public class WindowsAccountsTests : IClassFixture<WindowsSite>
    {
        private readonly WindowsSite site;
        private readonly SiteDomain global;

        public WindowsAccountsTests(WindowsSite fixture)
        {
            site = fixture;
            global = fixture.Domain;
        }

        [Fact]
        public void AddsAUserWithPasswordGroupsAndHomeFolder()
        {
            Assert.Equal("NTAccountManager", global.Manager());
            global.AddUser("kim", "kim-pwd", "Users");
            Assert.Contains("kim: Users", global.Accounts());
            Assert.NotNull(site.PasswordHash("kim"));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "kim")));
        }

        [Fact]
        public void AddsAGroupWithMembersAndHomeFolder()
        {
            global.AddUser("lou", "lou-pwd", "");
            global.AddUser("lia", "lia-pwd", "");
            global.AddGroup("Writers", "lou, lia");
            Assert.Contains("lou: Writers", global.Accounts());
            Assert.Contains("lia: Writers", global.Accounts());
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "Writers")));
        }

        [Fact]
        public void EditsAUserNamePasswordAndMembershipAndMovesItsFolders()
        {
            global.AddUser("max", "max-pwd", "Users");
            global.AddFolder("max", "docs");
            string hash = site.PasswordHash("max");
            global.AddGroup("Readers", "");
            global.UpdateUser("max", "mux", "new-pwd", "Readers");
            Assert.Contains("mux: Readers", global.Accounts());
            // The colon stops "max" from matching any other name that merely starts with it.
            Assert.DoesNotContain(global.Accounts(), a => a.StartsWith("max:"));
            Assert.NotEqual(hash, site.PasswordHash("mux"));
            Assert.Equal("docs", global.Folders("mux"));
            Assert.Equal(Path.Combine(site.DataStore, "mux", "docs"), global.FtpPath("/mux/docs"));
            Assert.Null(global.FtpPath("/max"));
            Assert.True(Directory.Exists(Path.Combine(site.DataStore, "mux", "docs")));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "max")));

            hash = site.PasswordHash("mux");
            // A rename onto an existing account must leave the user unchanged: the same membership
            // and the same password hash.
            Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => global.UpdateUser("mux", "guest", "other-pwd", "Users")).Message);
            Assert.Contains("mux: Readers", global.Accounts());
            Assert.Equal(hash, site.PasswordHash("mux"));
        }

        [Fact]
        public void DeleteRemovesTheHomeAndFtpFolders()
        {
            global.AddUser("zed", "zed-pwd", "Users");
            global.AddFolder("zed", "pub");
            global.DeleteUser("zed");
            Assert.DoesNotContain(global.Accounts(), a => a.StartsWith("zed:"));
            Assert.Null(global.FtpPath("/zed"));
            Assert.False(Directory.Exists(Path.Combine(site.DataStore, "zed")));
        }
    }
}
