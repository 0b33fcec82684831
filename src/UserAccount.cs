using System;
using System.Collections.Generic;

namespace FTP2Web
{
    /// <summary>
    /// A user account, of the XML account store or of Windows
    /// </summary>
    public class UserAccount : Account
    {
        #region Constructor

        public UserAccount() { }

        /// <summary>
        /// Creates a user of the XML account store
        /// </summary>
        public UserAccount(int id, string name, string password, List<string> groups)
        {
            Id = id;
            Name = name;
            this.password = password;
            this.groups = groups == null ? null : String.Join(",", groups);
        }

        /// <summary>
        /// Creates a Windows user, identified by its ADSI path
        /// </summary>
        public UserAccount(string path, string name, string password, List<string> groups)
            : this(0, name, password, groups)
        {
            Path = path;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the password of the user
        /// </summary>
        public string Password { get { return password; } set { password = value; } }

        /// <summary>
        /// Gets or sets the names of the groups the user belongs to, separated by commas
        /// </summary>
        public string Groups { get { return groups ?? String.Empty; } set { groups = value; } }

        #endregion

        #region Data Members

        private string password;
        private string groups;

        #endregion
    }
}
