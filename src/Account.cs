using System.IO;

namespace FTP2Web
{
    /// <summary>
    /// What user and group accounts share: identity and the home folder with its FTP virtual directory
    /// </summary>
    public abstract class Account
    {
        #region Properties

        /// <summary>
        /// Gets or sets the unique identifier of the account in the XML account store
        /// </summary>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the ADSI path of the Windows account
        /// </summary>
        public string Path { get { return path; } set { path = value; } }

        /// <summary>
        /// Gets or sets the name of the account
        /// </summary>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Gets or sets the computer or domain name of the Windows account
        /// </summary>
        public string Domain { get { return domain; } set { domain = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the account's home folder in the data store
        /// </summary>
        public void CreateFilesystemDirectory()
        {
            Directory.CreateDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the account's home folder from the data store
        /// </summary>
        public void DeleteFilesystemDirectory()
        {
            FtpFolder.DeletePhysicalDirectory(System.IO.Path.Combine(Global.DataStoreRoot, Name));
        }

        /// <summary>
        /// Deletes the account's FTP virtual directory with the folders below it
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

        #endregion
    }
}
