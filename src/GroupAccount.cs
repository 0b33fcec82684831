using System;
using System.Collections.Generic;

namespace FTP2Web
{
    /// <summary>
    /// A group account, of the XML account store or of Windows
    /// </summary>
    public class GroupAccount : Account
    {
        #region Constructor

        public GroupAccount() { }

        /// <summary>
        /// Creates a group of the XML account store
        /// </summary>
        public GroupAccount(int id, string name, string description, List<string> users)
        {
            Id = id;
            Name = name;
            this.description = description;
            this.users = users == null ? null : String.Join(",", users);
        }

        /// <summary>
        /// Creates a Windows group, identified by its ADSI path
        /// </summary>
        public GroupAccount(string path, string name, string description, List<string> users)
            : this(0, name, description, users)
        {
            Path = path;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the description of the group
        /// </summary>
        public string Description { get { return description; } set { description = value; } }

        /// <summary>
        /// Gets or sets the names of the member users, separated by commas
        /// </summary>
        public string Users { get { return users ?? String.Empty; } set { users = value; } }

        #endregion

        #region Data Members

        private string description;
        private string users;

        #endregion
    }
}
