/*
 * Keeps a list of FTP folders in an XML-backed DataSet and turns its rows into FtpFolder objects.
 * The constructor reads the file with its schema, and every method that changes rows writes the
 * whole DataSet back. Each file read and write is inside a lock on Global.syncFolders; the
 * in-memory rows themselves are not locked. Adding, deleting and updating also create, remove or
 * adjust the folder's filesystem and FTP directories through FtpFolder. Renaming an owner rewrites
 * the rows, renames the owner's FTP virtual directories through either IIS 7 ServerManager or the
 * DirectoryServices store, and then moves the owner's data folder while the FTP site is stopped.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.ComponentModel;
using System.Data;
using System.Threading;
using Microsoft.Web.Administration;

namespace FTP2Web
{
    /// <summary>
    /// FolderManager class
    /// </summary>
    [DataObject()]
    public class FolderManager
    {
        /// <summary>
        /// Path of the XML file. The constructor reads it, and every method that changes rows
        /// rewrites it in full.
        /// </summary>
        private string dataFile = "";
        /// <summary>
        /// In-memory copy of the file. It must contain a "folder" table whose primary key is id,
        /// because Rows.Find depends on that key.
        /// </summary>
        private DataSet dsFolders = new DataSet();

        /// <summary>
        /// The FolderManager contructor
        /// </summary>
        public FolderManager(string dataFile)
        {
            this.dataFile = dataFile;

            lock (Global.syncFolders)
            {
                // ReadSchema takes column types and the primary key from the file, so the later
                // (bool) and (int) casts rely on the file's schema.
                dsFolders.ReadXml(dataFile, XmlReadMode.ReadSchema);
            }
        }

        /// <summary>
        /// Return the details of a folder specified by its unique id
        /// </summary>
        public FtpFolder GetFolder(int id)
        {
            // Looks up the row by primary key and returns null when no row has that id.
            DataRow row = dsFolders.Tables["folder"].Rows.Find(id);
            if (row != null)
            {
                // A missing (DBNull) permission value counts as allowed, so rows without these
                // columns grant both read and write.
                bool allowRead = row["allowRead"] != DBNull.Value ? (bool)row["allowRead"] : true;
                bool allowWrite = row["allowWrite"] != DBNull.Value ? (bool)row["allowWrite"] : true;
                return new FtpFolder((int)row["id"], row["name"].ToString(), row["description"].ToString(), row["ownerName"].ToString(), row["ftpName"].ToString(), row["location"].ToString(), row["creatorName"].ToString(), allowRead, allowWrite);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Return the details of a folder specified by an exact name match
        /// </summary>
        public FtpFolder GetFolder(string name)
        {
            bool allowRead;
            bool allowWrite;
            foreach (DataRow row in dsFolders.Tables["folder"].Rows)
            {
                // Compares names case-insensitively and returns the first match in table order. If
                // names are duplicated, the later rows are never returned.
                if (string.Compare(row["name"].ToString(), name, true) == 0)
                {
                    allowRead = row["allowRead"] != DBNull.Value ? (bool)row["allowRead"] : true;
                    allowWrite = row["allowWrite"] != DBNull.Value ? (bool)row["allowWrite"] : true;
                    // Parses the id from its string form, unlike the id overload, which casts it
                    // directly.
                    return new FtpFolder(int.Parse(row["id"].ToString()), row["name"].ToString(), row["description"].ToString(), row["ownerName"].ToString(), row["ftpName"].ToString(), row["location"].ToString(), row["creatorName"].ToString(), allowRead, allowWrite);
                }
            }
            return null;
        }

        /// <summary>
        /// Return all folders owned by the specified username (+list of groups)
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public List<FtpFolder> GetFolders(string ownerName, string ownerGroups)
        {
            List<FtpFolder> folders = new List<FtpFolder>();
            bool allowRead;
            bool allowWrite;

            // A null ownerName returns every folder. An empty string matches neither branch and
            // returns an empty list. Any other name returns that owner's folders followed by its
            // groups' folders.
            if (ownerName == null)
            {
                foreach (DataRow dr in dsFolders.Tables["folder"].Rows)
                {
                    allowRead = dr["allowRead"] != DBNull.Value ? (bool)dr["allowRead"] : true;
                    allowWrite = dr["allowWrite"] != DBNull.Value ? (bool)dr["allowWrite"] : true;
                    folders.Add(new FtpFolder(int.Parse(dr["id"].ToString()), dr["name"].ToString(), dr["description"].ToString(), dr["ownerName"].ToString(), dr["ftpName"].ToString(), dr["location"].ToString(), dr["creatorName"].ToString(), allowRead, allowWrite));
                }
            }
            else if (ownerName != String.Empty)
            {
                foreach (DataRow dr in dsFolders.Tables["folder"].Rows)
                {
                    // Owner names match case-insensitively, so "Alice" finds rows owned by
                    // "alice".
                    if (string.Compare(dr["ownerName"].ToString(), ownerName, true) == 0)
                    {
                        allowRead = dr["allowRead"] != DBNull.Value ? (bool)dr["allowRead"] : true;
                        allowWrite = dr["allowWrite"] != DBNull.Value ? (bool)dr["allowWrite"] : true;
                        folders.Add(new FtpFolder(int.Parse(dr["id"].ToString()), dr["name"].ToString(), dr["description"].ToString(), dr["ownerName"].ToString(), dr["ftpName"].ToString(), dr["location"].ToString(), dr["creatorName"].ToString(), allowRead, allowWrite));
                    }
                }

                if (!String.IsNullOrEmpty(ownerGroups))
                {
                    // The groups come as a comma-separated list, and each entry is trimmed. For
                    // example, "Sales, IT" is looked up as "Sales" and then "IT".
                    string[] groups = ownerGroups.Split(',');
                    DataRow[] drGroups;
                    foreach (string group in groups)
                    {
                        // Doubles single quotes so a name stays a literal in the filter
                        // expression. For example, O'Neil becomes ownerName='O''Neil'.
                        drGroups = dsFolders.Tables["folder"].Select(String.Format("ownerName='{0}'", group.Trim().Replace("'", "''")));
                        foreach (DataRow dr in drGroups)
                        {
                            allowRead = dr["allowRead"] != DBNull.Value ? (bool)dr["allowRead"] : true;
                            allowWrite = dr["allowWrite"] != DBNull.Value ? (bool)dr["allowWrite"] : true;
                            folders.Add(new FtpFolder(int.Parse(dr["id"].ToString()), dr["name"].ToString(), dr["description"].ToString(), dr["ownerName"].ToString(), dr["ftpName"].ToString(), dr["location"].ToString(), dr["creatorName"].ToString(), allowRead, allowWrite));
                        }
                    }
                }

            }
            return folders;
        }

        /// <summary>
        /// Save a new folder
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Insert, true)]
        public void AddFolder(FtpFolder folderDetails)
        {
            // Only the descriptive columns are filled in here; the caller's Id is not copied into
            // the row.
            DataRow dr = dsFolders.Tables["folder"].NewRow();

            dr["name"] = folderDetails.Name;
            dr["description"] = folderDetails.Description;
            dr["ownerName"] = folderDetails.OwnerName;
            dr["creatorName"] = folderDetails.CreatorName;
            dr["ftpName"] = folderDetails.FtpName;
            dr["location"] = folderDetails.Location;
            dr["allowRead"] = folderDetails.AllowRead;
            dr["allowWrite"] = folderDetails.AllowWrite;

            // The row is added before the write, so the saved file already contains the new
            // folder.
            dsFolders.Tables["folder"].Rows.Add(dr);

            lock (Global.syncFolders)
            {
                dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            // A location that still holds the %username% placeholder is only stored. A concrete
            // location also gets its filesystem directory and FTP directory, and the requesting
            // client's address is allowed. This step needs HttpContext.Current, so it only works
            // inside a web request.
            if (!folderDetails.Location.Contains("%username%"))
            {
                folderDetails.CreateFilesystemDirectory();
                folderDetails.CreateFtpDirectory();
                folderDetails.AddAllowedAddress(HttpContext.Current.Request.UserHostAddress);
            }
        }

        /// <summary>
        /// Remove a folder
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Delete, true)]
        public void DeleteFolder(FtpFolder folderDetails)
        {
            DataRow dr = dsFolders.Tables["folder"].Rows.Find(folderDetails.Id);
            if (dr != null)
            {
                // Refreshes the caller's object from the stored row, so the directory deletions
                // below act on the saved names and paths rather than on what the caller passed in.
                folderDetails.Name = dr["name"] as string;
                folderDetails.OwnerName = dr["ownerName"] as string;
                folderDetails.FtpName = dr["ftpName"] as string;
                folderDetails.Location = dr["location"] as string;
                folderDetails.AllowRead = dr["allowRead"] != DBNull.Value ? (bool)dr["allowRead"] : true;
                folderDetails.AllowWrite = dr["allowWrite"] != DBNull.Value ? (bool)dr["allowWrite"] : true;
                // The row is removed and saved before any directory is deleted. If a deletion
                // throws, the folder record is already gone.
                dsFolders.Tables["folder"].Rows.Remove(dr);

                lock (Global.syncFolders)
                {
                    dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
                }

                // Global settings decide whether the FTP directory and the filesystem directory
                // are removed; either one can be kept.
                if (Global.DeleteFtpDirectories)
                {
                    folderDetails.DeleteFtpDirectory();
                }

                if (Global.DeleteFilesystemDirectories)
                {
                    folderDetails.DeleteFilesystemDirectory();
                }
            }
        }

        /// <summary>
        /// Update the folder details
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Update, true)]
        public void UpdateFolder(FtpFolder folderDetails)
        {
            DataRow dr = dsFolders.Tables["folder"].Rows.Find(folderDetails.Id);
            if (dr != null)
            {
                // Takes a snapshot of the stored values before the row is changed, so the
                // directory updates below can compare old and new details.
                FtpFolder oldFolderDetails = GetFolder(folderDetails.Id);

                // The FTP name is not editable here. The stored value is copied into the new
                // details so the directory update sees the same FTP name.
                folderDetails.FtpName = dr["ftpName"] as string;
                dr["name"] = folderDetails.Name;
                dr["description"] = folderDetails.Description;
                dr["ownerName"] = folderDetails.OwnerName;
                dr["location"] = folderDetails.Location;
                dr["allowRead"] = folderDetails.AllowRead;
                dr["allowWrite"] = folderDetails.AllowWrite;

                lock (Global.syncFolders)
                {
                    dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
                }

                // The filesystem directory is updated first, then the FTP directory, both from the
                // old snapshot toward the new details.
                oldFolderDetails.UpdateFilesystemDirectory(folderDetails);
                oldFolderDetails.UpdateFtpDirectory(folderDetails);
            }
        }

        /// <summary>
        /// Renames an owner in three places: the rows, the FTP virtual directories, and the
        /// physical data folder. oldOwnerName must not be null, because Replace is called on it.
        /// </summary>
        public void UpdateAfterOwnerRename(string oldOwnerName, string newOwnerName)
        {
            // The filter matches rows whose owner is exactly the old name, with single quotes
            // escaped.
            DataRow[] rows = dsFolders.Tables["folder"].Select(String.Format("ownerName='{0}'", oldOwnerName.Replace("'", "''")));

            foreach (DataRow row in rows)
            {
                row["ownerName"] = newOwnerName;
            }

            lock (Global.syncFolders)
            {
                dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }

            string physicalPath;
            string vpath;
            string oldOwnerVirtualPath;
            string newOwnerVirtualPath;

            if (Global.IsFtp7)
            {
                using (ServerManager sm = new ServerManager())
                {
                    // Locate our site
                    Site site = sm.Sites[Global.FtpSiteName];

                    // Locate the default application
                    Application application = site.Applications[0];

                    // Virtual paths are rooted at the owner name. For example, with old "alice"
                    // and new "bob", "/alice/docs" becomes "/bob/docs".
                    oldOwnerVirtualPath = String.Format("/{0}", oldOwnerName);
                    newOwnerVirtualPath = String.Format("/{0}", newOwnerName);

                    Configuration config = sm.GetApplicationHostConfiguration();

                    // Change all the virtual directories that start with the old ownerName to use the new ownerName
                    foreach (Microsoft.Web.Administration.VirtualDirectory vd in application.VirtualDirectories)
                    {
                        vpath = vd.Path;

                        // The "/" boundary check stops "/alice2" from matching when the old owner
                        // is "alice".
                        if (vpath == oldOwnerVirtualPath || vpath.StartsWith(oldOwnerVirtualPath + "/"))
                        {
                            vd.Path = newOwnerVirtualPath + vpath.Substring(oldOwnerVirtualPath.Length);
                            // Only physical paths inside the old owner's data folder are moved;
                            // other physical paths stay as they are.
                            vd.PhysicalPath = MoveOwnerPath(vd.PhysicalPath, oldOwnerName, newOwnerName);

                            //directory is actually a location in applicationHost.config.
                            config.RenameLocationPath(String.Format("{0}{1}", Global.FtpSiteName, vpath), String.Format("{0}{1}", Global.FtpSiteName, vd.Path));
                        }
                    }
                    // All path, physical-path and location renames are committed together in one
                    // call.
                    sm.CommitChanges();
                }
            }
            else
            {
                // Otherwise the DirectoryServices store at Global.FtpStoreRoot is used. If it does
                // not exist, the method returns after the rows are saved, without moving the data
                // folder.
                string entPath = Global.FtpStoreRoot;
                if (!DirectoryEntry.Exists(entPath))
                {
                    return;
                }

                using (DirectoryEntry ftpRoot = new DirectoryEntry(entPath))
                using (DirectoryEntry childEntry = GetChildEntry(ftpRoot, oldOwnerName))
                {
                    if (childEntry != null)
                    {
                        physicalPath = childEntry.Properties["Path"].Value as string;
                        // The entry is renamed, its Path is redirected to the new owner's data
                        // folder, and the change is committed before its children are visited.
                        childEntry.Rename(newOwnerName);
                        childEntry.Properties["Path"].Value = MoveOwnerPath(physicalPath, oldOwnerName, newOwnerName);
                        childEntry.CommitChanges();

                        // Each child entry's physical path is moved the same way, and each child
                        // is disposed after its commit.
                        foreach (DirectoryEntry subEntry in childEntry.Children)
                        {
                            using (subEntry)
                            {
                                physicalPath = subEntry.Properties["Path"].Value as string;
                                subEntry.Properties["Path"].Value = MoveOwnerPath(physicalPath, oldOwnerName, newOwnerName);
                                subEntry.CommitChanges();
                            }
                        }
                    }
                }
            }
            

            //rename the physical folder where uploads are stored
            Global.StopFtpSite();

            // Tries the move up to 10 times, one second apart, while the FTP site is stopped.
            // Every exception is swallowed, so if all attempts fail the folder keeps its old name
            // and the site restarts anyway.
            for (int count = 0; count < 10; count++)
            {
                try
                {
                    Directory.Move(Path.Combine(Global.DataStoreRoot, oldOwnerName), Path.Combine(Global.DataStoreRoot, newOwnerName));
                }
                catch
                {
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            Global.StartFtpSite();
        }

        public void Cleanup()
        {
            // Clear removes every row but keeps the schema, so the rewritten file still describes
            // the tables.
            dsFolders.Clear();
            lock (Global.syncFolders)
            {
                dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }
        }

        public void Cleanup(string ownerName)
        {
            // A null ownerName formats as an empty string, which gives ownerName='' and removes
            // only rows with an empty owner.
            DataRow[] rows = dsFolders.Tables["folder"].Select(String.Format("ownerName='{0}'", ownerName == null ? null : ownerName.Replace("'", "''")));

            foreach (DataRow row in rows)
            {
                // The rows were selected into an array first, so removing them does not disturb
                // the loop.
                dsFolders.Tables["folder"].Rows.Remove(row);
            }

            lock (Global.syncFolders)
            {
                dsFolders.WriteXml(dataFile, XmlWriteMode.WriteSchema);
            }
        }

        /// <summary>
        /// Gets a physical path moved from the old owner's data folder to the new owner's one; other paths stay
        /// </summary>
        private static string MoveOwnerPath(string physicalPath, string oldOwnerName, string newOwnerName)
        {
            // For example, with DataStoreRoot "D:\data", "D:\data\alice\docs" becomes
            // "D:\data\bob\docs". The separator check leaves "D:\data\alice2" unchanged.
            string oldOwnerPath = Path.Combine(Global.DataStoreRoot, oldOwnerName);
            return physicalPath == oldOwnerPath || physicalPath.StartsWith(oldOwnerPath + Path.DirectorySeparatorChar) ?
                Path.Combine(Global.DataStoreRoot, newOwnerName) + physicalPath.Substring(oldOwnerPath.Length) : physicalPath;
        }

        /// <summary>
        /// Returns the first child whose name matches case-insensitively, or null when none does. A
        /// null result passes through the caller's using statement without error.
        /// </summary>
        private DirectoryEntry GetChildEntry(DirectoryEntry parentEntry, string childName)
        {
            foreach (DirectoryEntry subEntry in parentEntry.Children)
            {
                if (string.Compare(subEntry.Name, childName, true) == 0)
                {
                    return subEntry;
                }
            }

            return null;
        }
    }
}
