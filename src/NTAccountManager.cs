using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;

namespace FTP2Web
{
    /// <summary>
    /// Manages the Windows users and groups of an ADSI container (the local computer or an Active Directory container)
    /// </summary>
    [DataObject]
    public class NTAccountManager : IAccountManager
    {
        #region Constructor

        /// <summary>
        /// Creates an account manager for the directory root configured for the site
        /// </summary>
        public NTAccountManager() : this(Global.DirectoryRoot) { }

        /// <summary>
        /// Creates an account manager for the accounts of an ADSI container
        /// </summary>
        /// <param name="directoryRoot">The ADSI path of the container, e.g. WinNT://MACHINE,Computer</param>
        public NTAccountManager(string directoryRoot)
        {
            this.directoryRoot = directoryRoot;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the computer or domain name of the container
        /// </summary>
        public string Domain
        {
            get
            {
                using (DirectoryEntry root = Root)
                {
                    return root.Name;
                }
            }
        }

        /// <summary>
        /// Every access creates a new entry, so each use has to dispose it.
        /// </summary>
        private DirectoryEntry Root { get { return new DirectoryEntry(directoryRoot); } }

        #endregion

        #region Group Accounts

        /// <summary>
        /// Gets the list of group accounts
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public List<GroupAccount> GetGroups()
        {
            List<GroupAccount> groups = new List<GroupAccount>();

            // GetEntries hands over undisposed entries, and each is released once converted.
            foreach (DirectoryEntry entry in GetEntries("Group"))
            {
                using (entry)
                {
                    groups.Add(ToGroup(entry));
                }
            }

            return groups;
        }

        /// <summary>
        /// Retrieves a group account by its name (case-insensitive); null when missing
        /// </summary>
        public GroupAccount GetGroup(string name)
        {
            using (DirectoryEntry entry = FindEntry(name, "Group"))
            {
                return entry == null ? null : ToGroup(entry);
            }
        }

        /// <summary>
        /// Creates a new group account, its members and its home folder
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Insert, true)]
        public void AddGroup(GroupAccount groupDetails)
        {
            using (DirectoryEntry root = Root)
            using (DirectoryEntry entry = root.Children.Add(groupDetails.Name, "group"))
            {
                entry.Properties["Description"].Value = groupDetails.Description ?? String.Empty;
                entry.CommitChanges();

                // The account exists only after CommitChanges, so its links are set afterwards.
                SetLinks(entry, groupDetails.Users, "User");
            }
            // The home folder is created only after the account and its links succeeded.
            groupDetails.CreateFilesystemDirectory();
        }

        /// <summary>
        /// Deletes the group account given by its path, then its FTP and home folders as configured
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Delete, true)]
        public void DeleteGroup(GroupAccount groupDetails)
        {
            DeleteAccount(groupDetails);
        }

        /// <summary>
        /// Updates the group account given by its path: description, members and name
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Update, true)]
        public void UpdateGroup(GroupAccount groupDetails)
        {
            using (DirectoryEntry entry = new DirectoryEntry(groupDetails.Path))
            {
                // Renaming also moves the folders owned by the old name, before the other
                // properties are written.
                Rename(entry, groupDetails.Name);
                entry.Properties["Description"].Value = groupDetails.Description ?? String.Empty;
                entry.CommitChanges();

                SetLinks(entry, groupDetails.Users, "User");
            }
        }

        #endregion

        #region User Accounts

        /// <summary>
        /// Gets the list of user accounts
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public List<UserAccount> GetUsers()
        {
            List<UserAccount> users = new List<UserAccount>();

            foreach (DirectoryEntry entry in GetEntries("User"))
            {
                using (entry)
                {
                    users.Add(ToUser(entry));
                }
            }

            return users;
        }

        /// <summary>
        /// Retrieves a user account by its name (case-insensitive); null when missing
        /// </summary>
        public UserAccount GetUser(string name)
        {
            using (DirectoryEntry entry = FindEntry(name, "User"))
            {
                return entry == null ? null : ToUser(entry);
            }
        }

        /// <summary>
        /// Creates a new user account with the flags of an FTP account, its group membership and its home folder
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Insert, true)]
        public void AddUser(UserAccount userDetails)
        {
            using (DirectoryEntry root = Root)
            using (DirectoryEntry entry = root.Children.Add(userDetails.Name, "user"))
            {
                // With an empty password, no password is set.
                if (!String.IsNullOrEmpty(userDetails.Password))
                {
                    entry.Invoke("SetPassword", userDetails.Password);
                }

                // This is a normal account whose password never expires and cannot be changed by
                // the user.
                entry.Properties["UserFlags"].Value = (int)(AdsUserFlag.NormalAccount | AdsUserFlag.DontExpirePassword | AdsUserFlag.PasswordCantChange);
                entry.CommitChanges();

                SetLinks(entry, userDetails.Groups, "Group");
            }
            userDetails.CreateFilesystemDirectory();
        }

        /// <summary>
        /// Deletes the user account given by its path, then its FTP and home folders as configured
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Delete, true)]
        public void DeleteUser(UserAccount userDetails)
        {
            DeleteAccount(userDetails);
        }

        /// <summary>
        /// Updates the user account given by its path: password (when given), group membership and name
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Update, true)]
        public void UpdateUser(UserAccount userDetails)
        {
            using (DirectoryEntry entry = new DirectoryEntry(userDetails.Path))
            {
                Rename(entry, userDetails.Name);

                // An empty password keeps the current one.
                if (!String.IsNullOrEmpty(userDetails.Password))
                {
                    entry.Invoke("SetPassword", userDetails.Password);
                    entry.CommitChanges();
                }

                SetLinks(entry, userDetails.Groups, "Group");
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets the children of the container of the given schema class
        /// </summary>
        private List<DirectoryEntry> GetEntries(string schemaClassName)
        {
            List<DirectoryEntry> entries = new List<DirectoryEntry>();

            using (DirectoryEntry root = Root)
            {
                foreach (DirectoryEntry entry in root.Children)
                {
                    // The schema class is compared ignoring case, since accounts are added as
                    // "user" and "group". Entries that are kept are owned by the caller; the rest
                    // are disposed here.
                    if (String.Compare(entry.SchemaClassName, schemaClassName, true) == 0)
                    {
                        entries.Add(entry);
                    }
                    else
                    {
                        entry.Dispose();
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Finds a child of the container by schema class and name (case-insensitive); null when missing
        /// </summary>
        private DirectoryEntry FindEntry(string name, string schemaClassName)
        {
            DirectoryEntry found = null;

            foreach (DirectoryEntry entry in GetEntries(schemaClassName))
            {
                // The first match is kept. The loop keeps going only to dispose the other entries.
                if (found == null && String.Compare(entry.Name, name, true) == 0)
                {
                    found = entry;
                }
                else
                {
                    entry.Dispose();
                }
            }

            return found;
        }

        /// <summary>
        /// Removes the account at its path from the container, then its FTP and home folders as configured
        /// </summary>
        private void DeleteAccount(Account account)
        {
            using (DirectoryEntry entry = new DirectoryEntry(account.Path))
            using (DirectoryEntry root = Root)
            {
                // The name is read from the directory before removal, because the folder deletion
                // below needs it. This overwrites the name that was passed in.
                account.Name = entry.Name;
                root.Children.Remove(entry);
            }

            // FTP directories are removed before the physical folders.
            if (Global.DeleteFtpDirectories)
            {
                account.DeleteFtpDirectory();
            }

            if (Global.DeleteFilesystemDirectories)
            {
                account.DeleteFilesystemDirectory();
            }
        }

        /// <summary>
        /// Renames an account when its name changes, then its folders
        /// </summary>
        private void Rename(DirectoryEntry entry, string newName)
        {
            string oldName = entry.Name;

            // The comparison is case-sensitive, so a change of case alone still renames the
            // account and its folders.
            if (String.Compare(oldName, newName, false) != 0)
            {
                entry.Rename(newName);
                Global.FolderManager.UpdateAfterOwnerRename(oldName, newName);
            }
        }

        /// <summary>
        /// Makes the group membership of an account match a list of names: the members of a group,
        /// or the groups of a user
        /// </summary>
        /// <param name="account">The group or user</param>
        /// <param name="names">The names of the users or groups, separated by commas</param>
        /// <param name="otherClassName">The schema class of the named accounts: User or Group</param>
        private void SetLinks(DirectoryEntry account, string names, string otherClassName)
        {
            // This is true when the named accounts are users, which means the account being edited
            // is a group.
            bool isGroup = String.Compare(otherClassName, "User", true) == 0;
            List<string> wanted = new List<string>();
            List<string> current = GetNames(account.Invoke(isGroup ? "Members" : "Groups"));

            // Null becomes empty, and names are trimmed, so "a, b" gives a and b. An empty name
            // matches no account.
            foreach (string name in (names ?? String.Empty).Split(','))
            {
                wanted.Add(name.Trim());
            }

            // Only accounts in this container are compared. Unknown names are ignored, and
            // memberships outside the container are left untouched.
            foreach (DirectoryEntry other in GetEntries(otherClassName))
            {
                using (other)
                {
                    string otherName = other.Name;
                    bool want = wanted.Exists(delegate(string n) { return String.Compare(n, otherName, true) == 0; });
                    bool has = current.Exists(delegate(string n) { return String.Compare(n, otherName, true) == 0; });

                    if (want != has)
                    {
                        // Membership always changes through the group's Add or Remove, which takes
                        // the member's ADsPath.
                        DirectoryEntry group = isGroup ? account : other;
                        group.Invoke(want ? "Add" : "Remove", (isGroup ? other : account).Path);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the names of the ADSI objects of a collection returned by Members or Groups
        /// </summary>
        private static List<string> GetNames(object adsObjects)
        {
            List<string> names = new List<string>();

            // Members and Groups return a collection of ADSI COM objects, and each one is wrapped
            // only to read its name.
            foreach (object adsObject in (IEnumerable)adsObjects)
            {
                using (DirectoryEntry member = new DirectoryEntry(adsObject))
                {
                    names.Add(member.Name);
                }
            }

            return names;
        }

        private static GroupAccount ToGroup(DirectoryEntry entry)
        {
            return new GroupAccount(entry.Path, entry.Name, entry.Properties["Description"].Value as string, GetNames(entry.Invoke("Members")));
        }

        private static UserAccount ToUser(DirectoryEntry entry)
        {
            // The password is never read back, so it is always null here.
            return new UserAccount(entry.Path, entry.Name, null, GetNames(entry.Invoke("Groups")));
        }

        #endregion

        #region Data Members

        private readonly string directoryRoot;

        #endregion
    }
}
