using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

namespace FTP2Web
{
    /// <summary>
    /// Keeps users, groups and the links between them in one DataSet loaded from an XML file. Every
    /// change writes the whole file back under Global.syncAccounts.
    /// </summary>
    [DataObject]
    public class AccountManager : IAccountManager
    {
        /// <summary>
        /// Creates an account manager object which is used to manage users and groups 
        /// </summary>
        /// <param name="dataFile">The account data file</param>
        public AccountManager(string dataFile)
        {
            this.dataFile = dataFile;

            lock (Global.syncAccounts)
            {
                // ReadSchema takes the table layout, including primary keys, from the file itself.
                // Rows.Find in this class depends on those keys being present.
                dsAccounts.ReadXml(dataFile, XmlReadMode.ReadSchema);
            }
        }

        #region Group Accounts

        /// <summary>
        /// Gets the list of group accounts
        /// </summary>
        /// <returns>Returns the list of group accounts</returns>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public List<GroupAccount> GetGroups()
        {
            List<GroupAccount> groups = new List<GroupAccount>();

            // Each group calls GetMembers, which runs Select on three tables, so the cost grows
            // with groups times memberships.
            foreach (DataRow row in dsAccounts.Tables["group"].Rows)
            {
                groups.Add(new GroupAccount(
                     int.Parse(row["id"].ToString()), 
                     row["name"].ToString(), 
                     row["description"].ToString(),
                     GetMembers(row["name"].ToString())));
            }

            return groups;
        }

        /// <summary>
        /// Retrieves a group account by its name
        /// </summary>
        /// <param name="name">The name of the group to retrieve</param>
        /// <returns>Returns the group account that matches the given name</returns>
        public GroupAccount GetGroup(string name)
        {
            foreach (DataRow row in dsAccounts.Tables["group"].Rows)
            {
                // The name match here ignores case. The membership helpers use DataTable.Select
                // instead, which follows the table's own case setting.
                if (string.Compare(row["name"].ToString(), name, true) == 0)
                {
                    // The stored spelling is used, not the argument's, so the returned group
                    // carries the name as it is kept in the file.
                    string groupName = row["name"].ToString();

                    return new GroupAccount(
                        int.Parse(row["id"].ToString()),
                        groupName,
                        row["description"].ToString(),
                        GetMembers(groupName));
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieves a group account by its unique identifier
        /// </summary>
        /// <param name="id">The unique identifier of the group to retrieve</param>
        /// <returns>Returns the group account that matches the given identifier</returns>
        public GroupAccount GetGroup(int id)
        {
            // Find searches the primary key and returns null when no row has this id.
            DataRow row = dsAccounts.Tables["group"].Rows.Find(id);

            if (row != null)
            {
                return new GroupAccount(
                    (int)row["id"], 
                    row["name"].ToString(), 
                    row["description"].ToString(),
                    GetMembers(row["name"].ToString()));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new group account
        /// </summary>
        /// <param name="groupDetails">The group account object representing the properties of the new group</param>
        [DataObjectMethod(DataObjectMethodType.Insert, true)]
        public void AddGroup(GroupAccount groupDetails)
        {
            // The id is not set here; the row takes whatever the column's schema gives it.
            // SetMembers later casts that id to int, so it must be filled once the row is added.
            DataRow row = dsAccounts.Tables["group"].NewRow();
            row["name"] = groupDetails.Name;
            row["description"] = groupDetails.Description;

            dsAccounts.Tables["group"].Rows.Add(row);

            lock (Global.syncAccounts)
            {
                // This is saved before SetMembers, which finds the group by name and so needs the
                // row already in the table. SetMembers saves the file again.
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            List<string> users;

            if (groupDetails.Users != null)
            {
                // Users is a comma-separated list: "u1, u2" splits into "u1" and " u2". SetMembers
                // trims each name, and names that match no user are skipped.
                users = new List<string>(groupDetails.Users.Split(','));
            }
            else
            {
                users = new List<string>();
            }

            SetMembers(groupDetails.Name, users);

            // The folder is created only after the account and its memberships are saved.
            groupDetails.CreateFilesystemDirectory();
            
        }

        /// <summary>
        /// Deletes a group account
        /// </summary>
        /// <param name="groupDetails">The group account object representing the group to be deleted</param>
        [DataObjectMethod(DataObjectMethodType.Delete, true)]
        public void DeleteGroup(GroupAccount groupDetails)
        {
            DataRow row = dsAccounts.Tables["group"].Rows.Find(groupDetails.Id);

            if (row != null)
            {
                // Directory removal below uses the stored name, not the caller's. If no row has
                // this Id, the caller's Name stays and is still used.
                groupDetails.Name = (string)row["name"];
                dsAccounts.Tables["group"].Rows.Remove(row);
            }

            // Membership rows go even when no group row was found, so links to this Id are cleared
            // either way.
            DataRow[] rows = dsAccounts.Tables["membership"].Select(string.Format("groupId='{0}'", groupDetails.Id));

            foreach (DataRow dr in rows)
            {
                dsAccounts.Tables["membership"].Rows.Remove(dr);
            }

            lock (Global.syncAccounts)
            {
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            // No directory work happens without a name, because both deletions go by the account
            // name.
            if (!string.IsNullOrEmpty(groupDetails.Name))
            {
                if (Global.DeleteFtpDirectories)
                {
                    groupDetails.DeleteFtpDirectory();
                }

                if (Global.DeleteFilesystemDirectories)
                {
                    groupDetails.DeleteFilesystemDirectory();
                }
            }
        }

        /// <summary>
        /// Updates a group account
        /// </summary>
        /// <param name="groupDetails">The properties of the existing group to be updated</param>
        [DataObjectMethod(DataObjectMethodType.Update, true)]
        public void UpdateGroup(GroupAccount groupDetails)
        {
            DataRow row = dsAccounts.Tables["group"].Rows.Find(groupDetails.Id);

            if (row != null)
            {
                // The old name is read before the row is overwritten, so a rename can be passed on
                // to the folder manager.
                string oldName = row["name"] as string;

                row["name"] = groupDetails.Name;
                row["description"] = groupDetails.Description;

                lock (Global.syncAccounts)
                {
                    dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
                }

                List<string> users;

                if (groupDetails.Users != null)
                {
                    users = new List<string>(groupDetails.Users.Split(','));
                }
                else
                {
                    users = new List<string>();
                }

                // Uses the new name, which the row already holds, so the lookup inside SetMembers
                // finds it.
                SetMembers(groupDetails.Name, users);

                // The comparison is case-sensitive, so a change of case alone also counts as a
                // rename.
                if (string.Compare(oldName, groupDetails.Name, false) != 0)
                {
                    Global.FolderManager.UpdateAfterOwnerRename(oldName, groupDetails.Name);
                }
            } 
        }
        #endregion

        #region User Accounts

        /// <summary>
        /// Gets the list of user accounts
        /// </summary>
        /// <returns>Returns the list of user accounts</returns>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public List<UserAccount> GetUsers()
        {
            List<UserAccount> users = new List<UserAccount>();

            foreach (DataRow row in dsAccounts.Tables["user"].Rows)
            {
                string userName = row["name"].ToString();
                string userPassword = row["password"].ToString();

                users.Add(new UserAccount(
                                int.Parse(row["id"].ToString()),
                                userName,
                                userPassword,
                                GetMembership(userName)));
                                
                                             
            }

            return users;
        }

        /// <summary>
        /// Retrieves a user account by its name
        /// </summary>
        /// <param name="name">The name of the user account to retrieve</param>
        /// <returns>Returns the user account object that matches the given name</returns>
        public UserAccount GetUser(string name)
        {
            foreach (DataRow row in dsAccounts.Tables["user"].Rows)
            {
                if (string.Compare(row["name"].ToString(), name, true) == 0)
                {
                    string userName = row["name"].ToString();
                    string userPassword = row["password"].ToString();

                    return new UserAccount((int)row["id"], userName, userPassword, 
                        GetMembership(userName));
                }
            }

            return null;
        }


        /// <summary>
        /// Retrieves a user account by its unique identifier
        /// </summary>
        /// <param name="id">The unique identifier of the user account to retrieve</param>
        /// <returns>Returns the user account object that matches the given identifier</returns>
        public UserAccount GetUser(int id)
        {
            DataRow row = dsAccounts.Tables["user"].Rows.Find(id);

            if (row != null)
            {
                string userName = row["name"].ToString();
                string userPassword = row["password"].ToString();
                return new UserAccount((int)row["id"], userName, userPassword,
                        GetMembership(userName));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new user account
        /// </summary>
        /// <param name="userDetails">The user account object representing the properties of the new user</param>
        [DataObjectMethod(DataObjectMethodType.Insert, true)]
        public void AddUser(UserAccount userDetails)
        {
            DataRow row = dsAccounts.Tables["user"].NewRow();
            row["name"] = userDetails.Name;
            // The password is put into the file as given; nothing here hashes it.
            row["password"] = userDetails.Password;

            dsAccounts.Tables["user"].Rows.Add(row);

            lock (Global.syncAccounts)
            {
                // As in AddGroup, the row must be in the table before SetMembership looks the user
                // up by name.
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            List<string> groups;

            if (userDetails.Groups != null)
            {
                groups = new List<string>(userDetails.Groups.Split(','));
            }
            else
            {
                groups = new List<string>();
            }

            SetMembership(userDetails.Name, groups);

            userDetails.CreateFilesystemDirectory();
        }

        /// <summary>
        /// Deletes a user account
        /// </summary>
        /// <param name="userDetails">The user account object representing the user to be deleted</param>
        [DataObjectMethod(DataObjectMethodType.Delete, true)]
        public void DeleteUser(UserAccount userDetails)
        {
            DataRow row = dsAccounts.Tables["user"].Rows.Find(userDetails.Id);

            if (row != null)
            {
                // As in DeleteGroup, the stored name drives directory removal when the row exists.
                userDetails.Name = (string)row["name"];
                dsAccounts.Tables["user"].Rows.Remove(row);
            }

            DataRow[] rows = dsAccounts.Tables["membership"].Select(string.Format("userId='{0}'", userDetails.Id));

            foreach (DataRow dr in rows)
            {
                dsAccounts.Tables["membership"].Rows.Remove(dr);
            }

            lock (Global.syncAccounts)
            {
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            if (!string.IsNullOrEmpty(userDetails.Name))
            {
                if (Global.DeleteFtpDirectories)
                {
                    userDetails.DeleteFtpDirectory();
                }

                if (Global.DeleteFilesystemDirectories)
                {
                    userDetails.DeleteFilesystemDirectory();
                }
            }
        }

        /// <summary>
        /// Updates a user account
        /// </summary>
        /// <param name="userDetails">The properties of the existing user to be updated</param>
        [DataObjectMethod(DataObjectMethodType.Update, true)]
        public void UpdateUser(UserAccount userDetails)
        {
            DataRow row = dsAccounts.Tables["user"].Rows.Find(userDetails.Id);

            if (row != null)
            {
                string oldName = row["name"] as string;

                row["name"] = userDetails.Name;

                // A null or empty password keeps the stored one, so an edit can leave the field
                // blank.
                if (!string.IsNullOrEmpty(userDetails.Password))
                {
                    row["password"] = userDetails.Password;
                }

                lock (Global.syncAccounts)
                {
                    dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
                }

                List<string> groups;

                if (userDetails.Groups != null)
                {
                    groups = new List<string>(userDetails.Groups.Split(','));
                }
                else
                {
                    groups = new List<string>();
                }

                SetMembership(userDetails.Name, groups);
                // A case-sensitive comparison, as in UpdateGroup: a change of case alone is passed
                // on as a rename.
                if (string.Compare(oldName, userDetails.Name, false) != 0)
                {
                    Global.FolderManager.UpdateAfterOwnerRename(oldName, userDetails.Name);
                }
            }
        }
        #endregion

        /// <summary>
        /// Updates the groups that a user is a member of
        /// </summary>
        /// <param name="userName">The name of the user to modify</param>
        /// <param name="groups">The new list of groups for the user</param>
        public void SetMembership(string userName, List<string> groups)
        {
            int userId;

            // An unknown user name ends the call with nothing changed and nothing saved.
            DataRow[] rows = dsAccounts.Tables["user"].Select(string.Format("name='{0}'", EscapeFilterValue(userName)));

            if (rows.Length == 0)
            {
                return;
            }
            else
            {
                userId = (int)rows[0]["id"];
            }

            // All of this user's links are dropped first and then rebuilt from the list, so the
            // list replaces membership rather than adding to it. An empty list leaves the user in
            // no group.
            rows = dsAccounts.Tables["membership"].Select(string.Format("userId='{0}'", userId));

            foreach (DataRow dr in rows)
            {
                dsAccounts.Tables["membership"].Rows.Remove(dr);
            }

            foreach (string group in groups)
            {
                // Split leaves spaces around names; trimming lets " g2" match a group named "g2".
                string trimmedGroupName = group.Trim();

                DataRow[] groupRows = dsAccounts.Tables["group"].Select(string.Format("name='{0}'", EscapeFilterValue(trimmedGroupName)));

                // Group names that match no row are skipped without error.
                if (groupRows.Length != 0)
                {
                    int groupId = (int)groupRows[0]["id"];

                    DataRow rMember = dsAccounts.Tables["membership"].NewRow();
                    rMember["userId"] = userId;
                    rMember["groupId"] = groupId;

                    dsAccounts.Tables["membership"].Rows.Add(rMember);
                }
            }

            lock (Global.syncAccounts)
            {
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }
        }

        /// <summary>
        /// Updates the users that are members of a group
        /// </summary>
        /// <param name="groupName">The name of the group to modify</param>
        /// <param name="users">The new list of users for the group</param>
        public void SetMembers(string groupName, List<string> users)
        {
            int groupId;

            DataRow[] rows = dsAccounts.Tables["group"].Select(string.Format("name='{0}'", EscapeFilterValue(groupName)));

            if (rows.Length == 0)
            {
                return;
            }
            else
            {
                groupId = (int)rows[0]["id"];
            }

            // The same replace-not-merge rule as SetMembership, seen from the group side: the list
            // becomes the full member set.
            rows = dsAccounts.Tables["membership"].Select(string.Format("groupId='{0}'", groupId));

            foreach (DataRow dr in rows)
            {
                dsAccounts.Tables["membership"].Rows.Remove(dr);
            }

            foreach (string user in users)
            {
                string trimmedUserName = user.Trim();

                DataRow[] userRows = dsAccounts.Tables["user"].Select(string.Format("name='{0}'", EscapeFilterValue(trimmedUserName)));

                if (userRows.Length != 0)
                {
                    int userId = (int)userRows[0]["id"];

                    DataRow rMember = dsAccounts.Tables["membership"].NewRow();
                    rMember["userId"] = userId;
                    rMember["groupId"] = groupId;

                    dsAccounts.Tables["membership"].Rows.Add(rMember);
                }
            }

            lock (Global.syncAccounts)
            {
                dsAccounts.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }
        }

        /// <summary>
        /// Gets a list of groups that a user belongs to
        /// </summary>
        /// <param name="userName">The username to retrieve membership for</param>
        /// <returns>Returns a list of group names of groups that the specified user belongs to</returns>
        private List<string> GetMembership(string userName)
        {
            List<string> results = new List<string>();

            // An unknown user gives an empty list, not null.
            DataRow[] rows = dsAccounts.Tables["user"].Select(string.Format("name='{0}'", EscapeFilterValue(userName)));

            if (rows.Length != 0)
            {
                int id = (int)rows[0]["id"];

                DataRow[] memberships = dsAccounts.Tables["membership"].Select(string.Format("userId='{0}'", id));

                foreach (DataRow dr in memberships)
                {
                    // Links that point to a group id no longer in the table are skipped.
                    DataRow[] groups = dsAccounts.Tables["group"].Select(string.Format("id='{0}'", dr["groupId"]));

                    if (groups.Length != 0)
                    {
                        results.Add(groups[0]["name"].ToString());
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets a list of users that belong to the specified group
        /// </summary>
        /// <param name="groupName">The group name to retrieve membership for</param>
        /// <returns>Returns a list of username of users that belong to the specified group</returns>
        private List<string> GetMembers(string groupName)
        {
            List<string> results = new List<string>();

            DataRow[] rows = dsAccounts.Tables["group"].Select(string.Format("name='{0}'", EscapeFilterValue(groupName)));

            if (rows.Length != 0)
            {
                int id = (int)rows[0]["id"];

                DataRow[] memberships = dsAccounts.Tables["membership"].Select(string.Format("groupId='{0}'", id));

                foreach (DataRow dr in memberships)
                {
                    // Links that point to a user id no longer in the table are skipped.
                    DataRow[] users = dsAccounts.Tables["user"].Select(string.Format("id='{0}'", dr["userId"]));

                    if (users.Length != 0)
                    {
                        results.Add(users[0]["name"].ToString());
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted data table filter expression
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Filter values sit inside single quotes, where a quote must be written twice. For
            // example, O'Neil becomes O''Neil; without this, a quote in a name breaks the
            // expression. Null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Re-reads the data files to reflect any changes made to the account store
        /// </summary>
        public void RefreshData()
        {
            lock (Global.syncAccounts)
            {
                // Clear empties the rows but keeps the tables and their schema, so the reload
                // fills the same tables.
                dsAccounts.Clear();
                dsAccounts.ReadXml(dataFile);
            }
        }

        #region Data Members

        protected string dataFile;
        protected DataSet dsAccounts = new DataSet();
        
        #endregion
    }
}
