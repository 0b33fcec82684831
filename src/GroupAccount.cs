using System;
using System.Collections.Generic;
using System.IO;

namespace FTP2Web
{
    /// <summary>
    /// A group account, of the XML account store or of Windows
    /// </summary>
    public class GroupAccount
    {
        #region Constructor

        public GroupAccount() { }

        /// <summary>
        /// Creates a group of the XML account store
        /// </summary>
        public GroupAccount(int id, string name, string description, List<string> users)
        {
            this.id = id;
            this.name = name;
            this.description = description;
            this.users = users == null ? null : String.Join(",", users);
        }

        /// <summary>
        /// Creates a Windows group, identified by its ADSI path
        /// </summary>
        public GroupAccount(string path, string name, string description, List<string> users)
            : this(0, name, description, users)
        {
            this.path = path;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the unique identifier of the group in the XML account store
        /// </summary>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the ADSI path of the Windows group
        /// </summary>
        public string Path { get { return path; } set { path = value; } }

        /// <summary>
        /// Gets or sets the name of the group
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Gets or sets the computer or domain name of the Windows group
        /// </summary>
        public string Domain { get { return domain; } set { domain = value; } }

        /// <summary>
        /// Gets or sets the description of the group
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        /// <summary>
        /// Gets or sets the names of the member users, separated by commas
        /// </summary>
        public string Users { get { return users ?? String.Empty; } set { users = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the group's home folder in the data store
        /// </summary>
        public void CreateFilesystemDirectory()
        {
            Directory.CreateDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the group's home folder from the data store
        /// </summary>
        public void DeleteFilesystemDirectory()
        {
            FtpFolder.DeletePhysicalDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the group's FTP virtual directory with the folders below it
        /// </summary>
        public void DeleteFtpDirectory()
        {
            FtpFolder.DeleteVirtualDirectory("/" + Name);
        }

        #endregion

        #region Data Members

        private int id;
        private string path;
        private string name;
        private string domain;
        private string description;
        private string users;

        #endregion
    }
}
