using System;
using System.Collections.Generic;
using System.IO;

namespace FTP2Web
{
    /// <summary>
    /// A user account, of the XML account store or of Windows
    /// </summary>
    public class UserAccount
    {
        #region Constructor

        public UserAccount() { }

        /// <summary>
        /// Creates a user of the XML account store
        /// </summary>
        public UserAccount(int id, string name, string password, List<string> groups)
        {
            this.id = id;
            this.name = name;
            this.password = password;
            this.groups = groups == null ? null : String.Join(",", groups);
        }

        /// <summary>
        /// Creates a Windows user, identified by its ADSI path
        /// </summary>
        public UserAccount(string path, string name, string password, List<string> groups)
            : this(0, name, password, groups)
        {
            this.path = path;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the unique identifier of the user in the XML account store
        /// </summary>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the ADSI path of the Windows user
        /// </summary>
        public string Path { get { return path; } set { path = value; } }

        /// <summary>
        /// Gets or sets the name of the user
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Gets or sets the computer or domain name of the Windows user
        /// </summary>
        public string Domain { get { return domain; } set { domain = value; } }

        /// <summary>
        /// Gets or sets the password of the user
        /// </summary>
        public string Password { get { return password; } set { password = value; } }

        /// <summary>
        /// Gets or sets the names of the groups the user belongs to, separated by commas
        /// </summary>
        public string Groups { get { return groups ?? String.Empty; } set { groups = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the user's home folder in the data store
        /// </summary>
        public void CreateFilesystemDirectory()
        {
            Directory.CreateDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the user's home folder from the data store
        /// </summary>
        public void DeleteFilesystemDirectory()
        {
            FtpFolder.DeletePhysicalDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the user's FTP virtual directory with the folders below it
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
        private string password;
        private string groups;

        #endregion
    }
}
