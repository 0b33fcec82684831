using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Microsoft.Web.Administration;

namespace FTP2Web
{
    /// <summary>
    /// A folder shared through the FTP server: its physical folder and its FTP virtual directory
    /// </summary>
    public class FtpFolder
    {
        #region Constructor

        public FtpFolder() { }

        public FtpFolder(int id, string name, string description, string ownerName, string ftpName,
            string location, string creatorName, bool allowRead, bool allowWrite)
        {
            this.id = id;
            this.name = name;
            this.description = description;
            this.ownerName = ownerName;
            this.ftpName = ftpName;
            this.location = location;
            this.creatorName = creatorName;
            this.allowRead = allowRead;
            this.allowWrite = allowWrite;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the unique identifier of the folder
        /// </summary>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the name of the folder
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Gets or sets the description of the folder
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        /// <summary>
        /// Gets or sets the name of the user or group owning the folder
        /// </summary>
        public string OwnerName { get { return ownerName; } set { ownerName = value; } }

        /// <summary>
        /// Gets the owner name without its domain prefix
        /// </summary>
        public string OwnerShortName { get { return ownerName.Substring(ownerName.IndexOf('\\') + 1); } }

        /// <summary>
        /// Gets or sets the name of the FTP virtual directory (a GUID when concealed), the folder name when empty
        /// </summary>
        public string FtpName { get { return ftpName; } set { ftpName = value; } }

        /// <summary>
        /// Gets or sets the physical location of the folder (empty for the default location; may hold %username%)
        /// </summary>
        public string Location { get { return location ?? String.Empty; } set { location = value; } }

        /// <summary>
        /// Gets or sets the name of the user who created the folder
        /// </summary>
        public string CreatorName { get { return creatorName; } set { creatorName = value; } }

        /// <summary>
        /// Gets or sets whether FTP users may read from the folder
        /// </summary>
        public bool AllowRead { get { return allowRead; } set { allowRead = value; } }

        /// <summary>
        /// Gets or sets whether FTP users may write to the folder
        /// </summary>
        public bool AllowWrite { get { return allowWrite; } set { allowWrite = value; } }

        /// <summary>
        /// Gets whether the location is relative to the current user (holds %username%)
        /// </summary>
        private bool IsPerUser { get { return Location.Contains("%username%"); } }

        /// <summary>
        /// Gets the physical folder
        /// </summary>
        private string PhysicalPath
        {
            get
            {
                if (Location.Length == 0)
                {
                    // This is the default location. For example, a data store root D:\ftp, owner
                    // Sales and folder Docs give D:\ftp\Sales\Docs.
                    return Path.Combine(Path.Combine(Global.DataStoreRoot, OwnerName), Name);
                }
                // Replace is case-sensitive, like the Contains in IsPerUser, so only the
                // lower-case %username% is treated as per-user.
                return IsPerUser ? Location.Replace("%username%", UserName) : Location;
            }
        }

        /// <summary>
        /// Gets the user of a per-user location: the one it was taken for, else the current user
        /// </summary>
        private string UserName { get { return userName ?? Global.CurrentUserName; } }

        /// <summary>
        /// Gets the users of the owner: the owner user, or the owner group's users
        /// </summary>
        private string[] OwnerUsers
        {
            get
            {
                GroupAccount group = Global.AccountManager.GetGroup(OwnerName);
                // Group members are stored comma-separated, and empty entries are dropped. A group
                // with no users yields an empty list, so no per-user copies exist.
                return group == null ? new[] { OwnerName } : group.Users.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Gets the folder as each of the owner's users for a per-user location, else itself
        /// </summary>
        private IEnumerable<FtpFolder> PerUserFolders
        {
            // An unbound per-user folder expands to one copy per owner user. Anything else yields
            // a single copy with the same userName, which may be null and then means the current
            // user.
            get { return (IsPerUser && userName == null ? OwnerUsers : new[] { userName }).Select(For); }
        }

        /// <summary>
        /// Gets the owner part of the FTP path: the user for a per-user location, else the owner
        /// </summary>
        private string FtpOwner { get { return IsPerUser ? UserName : OwnerName; } }

        /// <summary>
        /// Gets the FTP virtual path of the folder, "/owner/ftp name"
        /// </summary>
        private string VirtualPath { get { return String.Format("/{0}/{1}", FtpOwner, FtpFolderName); } }

        /// <summary>
        /// Gets the folder part of the FTP path: the FTP name, else the folder name
        /// </summary>
        private string FtpFolderName { get { return String.IsNullOrEmpty(FtpName) ? Name : FtpName; } }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the FTP address of the folder
        /// </summary>
        public string GetUrl()
        {
            // An empty FTP host name falls back to the host of the current HTTP request, so this
            // needs a request context.
            string host = String.IsNullOrEmpty(Global.FtpHostName) ? HttpContext.Current.Request.Url.Host : Global.FtpHostName;
            return String.Format("ftp://{0}{1}/", host, VirtualPath);
        }

        /// <summary>
        /// Creates the physical folder
        /// </summary>
        public void CreateFilesystemDirectory()
        {
            // Missing parent folders are created too, and an existing folder is left as it is.
            Directory.CreateDirectory(PhysicalPath);
        }

        /// <summary>
        /// Deletes the physical folder with its content
        /// </summary>
        public void DeleteFilesystemDirectory()
        {
            foreach (FtpFolder folder in PerUserFolders)
            {
                DeletePhysicalDirectory(folder.PhysicalPath);
            }
        }

        /// <summary>
        /// Moves the physical folder to the place of the folder's new state (or creates it there); the per-user
        /// folders of users who are no longer the owner's keep their data
        /// </summary>
        /// <param name="newFolder">The new state of the folder</param>
        public void UpdateFilesystemDirectory(FtpFolder newFolder)
        {
            // The per-user case is handled by calling this method again for each user's copy.
            // Those copies have userName set, so the inner calls take the shared path below. The
            // drop action does nothing, so former users' data stays on disk.
            if (UpdatePerUser(newFolder, (oldFolder, folder) => oldFolder.UpdateFilesystemDirectory(folder), oldFolder => { }))
            {
                return;
            }

            string oldPath = PhysicalPath;
            string newPath = newFolder.PhysicalPath;

            // The folder is moved only if the paths differ ignoring case, the old folder exists
            // and the target does not. Otherwise the target is just ensured, and any old data
            // stays where it was.
            if (String.Compare(oldPath, newPath, true) != 0 && Directory.Exists(oldPath) && !Directory.Exists(newPath))
            {
                // Directory.Move needs the destination's parent to exist, and it throws
                // IOException across volumes.
                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                Directory.Move(oldPath, newPath);
            }
            else
            {
                newFolder.CreateFilesystemDirectory();
            }
        }

        /// <summary>
        /// Creates the FTP virtual directory (and the owner's one) or brings an existing one up to date
        /// </summary>
        public void CreateFtpDirectory()
        {
            // A per-user physical path depends on the user, so the folder is created together with
            // its FTP directory.
            if (IsPerUser)
            {
                CreateFilesystemDirectory();
            }

            if (Global.IsFtp7)
            {
                using (ServerManager sm = new ServerManager())
                {
                    // Nothing reaches the configuration until CommitChanges, so a failure while
                    // saving stores nothing.
                    SaveFtp7Directory(sm);
                    sm.CommitChanges();
                }
            }
            else
            {
                // Passing null leaves the IP restrictions of an existing entry untouched.
                SaveFtp6Directory(null);
            }
        }

        /// <summary>
        /// Deletes the FTP virtual directory
        /// </summary>
        public void DeleteFtpDirectory()
        {
            foreach (FtpFolder folder in PerUserFolders)
            {
                DeleteVirtualDirectory(folder.VirtualPath);
            }
        }

        /// <summary>
        /// Moves the FTP virtual directory to the path of the folder's new state, keeping its allowed addresses,
        /// and applies the new physical folder and access
        /// </summary>
        /// <param name="newFolder">The new state of the folder</param>
        public void UpdateFtpDirectory(FtpFolder newFolder)
        {
            // Old per-user copies of users who are not among the new owner's users get their FTP
            // directories deleted.
            if (UpdatePerUser(newFolder, (oldFolder, folder) => oldFolder.UpdateFtpDirectory(folder), oldFolder => oldFolder.DeleteFtpDirectory()))
            {
                return;
            }

            string oldPath = VirtualPath;
            string newPath = newFolder.VirtualPath;
            // A rename that changes only the case is not treated as a move.
            bool moved = String.Compare(oldPath, newPath, true) != 0;

            if (Global.IsFtp7)
            {
                using (ServerManager sm = new ServerManager())
                {
                    VirtualDirectoryCollection vdirs = GetVirtualDirectories(sm);
                    VirtualDirectory vd = vdirs[oldPath];

                    if (moved && vd != null)
                    {
                        // Renaming the location path carries the IP restrictions over to the new
                        // path. The authorization rules there are rewritten by SaveFtp7Directory
                        // anyway.
                        vdirs.Remove(vd);
                        sm.GetApplicationHostConfiguration().RenameLocationPath(Global.FtpSiteName + oldPath, Global.FtpSiteName + newPath);
                    }
                    newFolder.SaveFtp7Directory(sm);
                    sm.CommitChanges();
                }
            }
            else
            {
                object ipSecurity = null;
                using (DirectoryEntry entry = GetFtp6Entry(oldPath))
                {
                    if (moved && entry != null)
                    {
                        // The restrictions are read before the entry is deleted so they can be
                        // written to the new entry. When the path has not moved, null keeps the
                        // existing entry's own restrictions.
                        ipSecurity = entry.Properties["IPSecurity"].Value;
                        DeleteVirtualDirectory(oldPath);
                    }
                }
                newFolder.SaveFtp6Directory(ipSecurity);
            }
        }

        /// <summary>
        /// Grants an IP address access to the FTP virtual directory, if it exists
        /// </summary>
        /// <param name="ip">The IP address</param>
        public void AddAllowedAddress(string ip)
        {
            if (Global.IsFtp7)
            {
                using (ServerManager sm = new ServerManager())
                {
                    // Access is granted only on an existing virtual directory; it is never created
                    // here.
                    if (GetVirtualDirectories(sm)[VirtualPath] == null)
                    {
                        return;
                    }

                    ConfigurationSection section = sm.GetApplicationHostConfiguration().GetSection(
                        "system.ftpServer/security/ipSecurity", Global.FtpSiteName + VirtualPath);
                    ConfigurationElementCollection addresses = section.GetCollection();

                    foreach (ConfigurationElement address in addresses)
                    {
                        if (String.Compare(address["ipAddress"] as string, ip, true) == 0)
                        {
                            return;
                        }
                    }

                    // Once any address is listed, unlisted addresses are refused.
                    section["allowUnlisted"] = false;
                    ConfigurationElement add = addresses.CreateElement("add");
                    add["ipAddress"] = ip;
                    add["allowed"] = true;
                    addresses.Add(add);
                    sm.CommitChanges();
                }
            }
            else
            {
                using (DirectoryEntry entry = GetFtp6Entry(VirtualPath))
                {
                    if (entry == null)
                    {
                        return;
                    }

                    object ipSecurity = entry.Properties["IPSecurity"].Value;
                    Type type = ipSecurity.GetType();
                    List<object> grants = new List<object>((object[])type.InvokeMember("IPGrant", BindingFlags.GetProperty, null, ipSecurity, null));
                    string grant = String.Format("{0}, 255.255.255.255", ip);

                    // The match is an exact string comparison, so only an entry written in this
                    // same form counts as already present.
                    if (grants.Contains(grant))
                    {
                        return;
                    }

                    grants.Add(grant);
                    type.InvokeMember("IPGrant", BindingFlags.SetProperty, null, ipSecurity, new object[] { grants.ToArray() });
                    // With GrantByDefault off, only the granted addresses get in.
                    type.InvokeMember("GrantByDefault", BindingFlags.SetProperty, null, ipSecurity, new object[] { false });
                    // Changes to the object are stored only once it is assigned back and the entry
                    // is committed.
                    entry.Properties["IPSecurity"].Value = ipSecurity;
                    entry.CommitChanges();
                }
            }
        }

        #endregion

        #region Helpers (shared with the accounts)

        /// <summary>
        /// Gets a copy of the folder that stands for the given user
        /// </summary>
        private FtpFolder For(string user)
        {
            // The copy is shallow. Setting userName on it leaves this instance unbound.
            FtpFolder folder = (FtpFolder)MemberwiseClone();
            folder.userName = user;
            return folder;
        }

        /// <summary>
        /// Runs an update for each user of the new owner when either state has a per-user location (returns true):
        /// once for a shared new location; the old per-user copies of the other users go to drop
        /// </summary>
        private bool UpdatePerUser(FtpFolder newFolder, Action<FtpFolder, FtpFolder> update, Action<FtpFolder> drop)
        {
            // A copy already bound to a user, or a folder with no per-user location in either
            // state, takes the normal single update. This is also what ends the recursion.
            if (userName != null || !IsPerUser && !newFolder.IsPerUser)
            {
                return false;
            }

            // A shared new location is updated once, through the first user. For example, old
            // per-user copies for a, b and c moving to a shared location move a's folder, while b
            // and c are dropped. A new owner with no users updates nothing.
            string[] users = newFolder.IsPerUser ? newFolder.OwnerUsers : newFolder.OwnerUsers.Take(1).ToArray();
            foreach (string user in users)
            {
                update(For(user), newFolder.For(user));
            }
            // Users are matched ignoring case. Only copies of users missing from the new list are
            // dropped.
            foreach (string user in (IsPerUser ? OwnerUsers : new string[0]).Except(users, StringComparer.OrdinalIgnoreCase))
            {
                drop(For(user));
            }
            return true;
        }

        /// <summary>
        /// Deletes a physical folder with its content, if it exists
        /// </summary>
        internal static void DeletePhysicalDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Deletes an FTP virtual directory (IIS 6 or IIS 7) with all virtual directories below it
        /// </summary>
        /// <param name="vpath">The virtual path, e.g. "/owner" or "/owner/folder"</param>
        internal static void DeleteVirtualDirectory(string vpath)
        {
            if (Global.IsFtp7)
            {
                using (ServerManager sm = new ServerManager())
                {
                    VirtualDirectoryCollection vdirs = GetVirtualDirectories(sm);
                    Configuration config = sm.GetApplicationHostConfiguration();
                    List<VirtualDirectory> below = new List<VirtualDirectory>();

                    foreach (VirtualDirectory vd in vdirs)
                    {
                        // This matches the path itself and anything below it: "/owner" catches
                        // "/owner/x" but not "/owners". The matches are collected first because
                        // the collection cannot change during the foreach, and they are removed in
                        // reverse of their listed order.
                        if (String.Compare(vd.Path, vpath, true) == 0 || vd.Path.StartsWith(vpath + "/", StringComparison.OrdinalIgnoreCase))
                        {
                            below.Insert(0, vd);
                        }
                    }

                    foreach (VirtualDirectory vd in below)
                    {
                        // The location's configuration is removed too, so a directory later added
                        // at the same path starts without the old rules.
                        config.RemoveLocationPath(Global.FtpSiteName + vd.Path);
                        vdirs.Remove(vd);
                    }
                    sm.CommitChanges();
                }
            }
            else
            {
                using (DirectoryEntry entry = GetFtp6Entry(vpath))
                {
                    if (entry != null)
                    {
                        using (DirectoryEntry parent = entry.Parent)
                        {
                            parent.Children.Remove(entry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the virtual directories of the IIS 7 FTP site's default application
        /// </summary>
        private static VirtualDirectoryCollection GetVirtualDirectories(ServerManager sm)
        {
            // Virtual directory paths here are relative to the site's first application.
            return sm.Sites[Global.FtpSiteName].Applications[0].VirtualDirectories;
        }

        /// <summary>
        /// Gets the IIS 6 metabase entry of a virtual path below the FTP store root; null when missing
        /// </summary>
        private static DirectoryEntry GetFtp6Entry(string vpath)
        {
            string path = Global.FtpStoreRoot + vpath;
            // Callers must check for null.
            return DirectoryEntry.Exists(path) ? new DirectoryEntry(path) : null;
        }

        /// <summary>
        /// Gets the IIS 6 FTP virtual directory of the given name below an entry, created with the given path when missing
        /// </summary>
        private static DirectoryEntry GetOrAddFtp6Entry(DirectoryEntry parent, string name, string physicalPath)
        {
            string path = String.Format("{0}/{1}", parent.Path, name);
            if (DirectoryEntry.Exists(path))
            {
                return new DirectoryEntry(path);
            }

            DirectoryEntry entry = parent.Children.Add(name, "IIsFtpVirtualDir");
            // Only a new entry gets its physical path here; an existing one keeps whatever it had.
            entry.Properties["Path"].Value = physicalPath;
            entry.CommitChanges();
            return entry;
        }

        /// <summary>
        /// Writes the IIS 6 virtual directories of the folder (owner's and folder's) with path and access flags
        /// </summary>
        /// <param name="ipSecurity">The IP restrictions to carry over, or null</param>
        private void SaveFtp6Directory(object ipSecurity)
        {
            using (DirectoryEntry root = new DirectoryEntry(Global.FtpStoreRoot))
            using (DirectoryEntry owner = GetOrAddFtp6Entry(root, FtpOwner, Path.Combine(Global.DataStoreRoot, FtpOwner)))
            using (DirectoryEntry folder = GetOrAddFtp6Entry(owner, FtpFolderName, PhysicalPath))
            {
                // This is set again because an existing entry keeps its old path.
                folder.Properties["Path"].Value = PhysicalPath;
                // Read is 1 and write is 2, so both give 3 and neither gives 0.
                folder.Properties["AccessFlags"].Value = (AllowRead ? 1 : 0) | (AllowWrite ? 2 : 0);
                if (ipSecurity != null)
                {
                    folder.Properties["IPSecurity"].Value = ipSecurity;
                }
                folder.CommitChanges();
            }
        }

        /// <summary>
        /// Writes the IIS 7 virtual directories of the folder (owner's and folder's) and the folder's FTP authorization rule
        /// </summary>
        private void SaveFtp7Directory(ServerManager sm)
        {
            VirtualDirectoryCollection vdirs = GetVirtualDirectories(sm);
            string ownerPath = "/" + FtpOwner;

            // The owner's directory is only added when missing and is never repointed.
            if (vdirs[ownerPath] == null)
            {
                vdirs.Add(ownerPath, Path.Combine(Global.DataStoreRoot, FtpOwner));
            }

            // An existing directory is reused and repointed at the current physical path.
            VirtualDirectory vd = vdirs[VirtualPath] ?? vdirs.Add(VirtualPath, PhysicalPath);
            vd.PhysicalPath = PhysicalPath;

            ConfigurationElementCollection rules = sm.GetApplicationHostConfiguration().GetSection(
                "system.ftpServer/security/authorization", Global.FtpSiteName + VirtualPath).GetCollection();
            // The rules are cleared on every save, so this path holds at most the one rule below.
            // With neither read nor write allowed, no allow rule is written.
            rules.Clear();

            if (AllowRead || AllowWrite)
            {
                ConfigurationElement rule = rules.CreateElement("add");
                rule["accessType"] = "Allow";
                // A group owner is granted through "roles"; anything else is granted through
                // "users".
                rule[Global.AccountManager.GetGroup(FtpOwner) != null ? "roles" : "users"] = FtpOwner;
                rule["permissions"] = AllowRead && AllowWrite ? "Read, Write" : AllowRead ? "Read" : "Write";
                rules.Add(rule);
            }
        }

        #endregion

        #region Data Members

        private int id;
        private string name;
        private string description;
        private string ownerName;
        private string ftpName;
        private string location;
        private string creatorName;
        private bool allowRead;
        private bool allowWrite;
        private string userName;

        #endregion
    }
}
