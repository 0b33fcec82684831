namespace FTP2Web
{
    /// <summary>
    /// Holds an admin's name and password. AdminManager leaves Password null when the credentials
    /// are stored hashed, since the plain text cannot be recovered.
    /// </summary>
    public class AdminAccount
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name of the administrator account
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the password of the administrator account
        /// </summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        #endregion

        #region Constructor

        public AdminAccount() { }

        public AdminAccount(string name, string password)
        {
            this.name = name;
            this.password = password;
        }

        #endregion

        #region Data Members

        private string name;
        private string password;

        #endregion
    }
}
