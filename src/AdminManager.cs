using System.Collections.Generic;
using System.Web.Configuration;
using System.Web.Security;

namespace FTP2Web
{
    /// <summary>
    /// Manages admin logins stored as forms credentials in the root web.config. Every change saves
    /// the file and restarts the application through Global.SaveConfiguration.
    /// </summary>
    public class AdminManager
    {
        #region Constructor

        public AdminManager()
        {
            // This opens its own copy of the root web.config, separate from the copy Global holds.
            configuration = WebConfigurationManager.OpenWebConfiguration("~/");

            System.Configuration.ConfigurationSectionGroup sectionGroup = configuration.SectionGroups["system.web"];
            authSection = (AuthenticationSection)sectionGroup.Sections["authentication"];
        }

        #endregion

        /// <summary>
        /// Gets a particular admin account by name
        /// </summary>
        /// <param name="name">The username of the admin account</param>
        /// <returns>Returns the admin account object for the admin account with the corresponding user name</returns>
        public AdminAccount GetAdmin(string name)
        {
            FormsAuthenticationUser user = authSection.Forms.Credentials.Users[name.ToLowerInvariant()];

            if (user == null)
            {
                return null;
            }
            else
            {
                // Only the Clear format lets the stored value be shown back; for hashed formats
                // the password is null.
                string password = authSection.Forms.Credentials.PasswordFormat == FormsAuthPasswordFormat.Clear ? user.Password : null;
                return new AdminAccount(user.Name, password);
            }
        }

        /// <summary>
        /// Gets the list of registered administrator accounts
        /// </summary>
        /// <returns>Returns the list of admin accounts</returns>
        public List<AdminAccount> GetAdmins()
        {
            List<AdminAccount> admins = new List<AdminAccount>();

            foreach (FormsAuthenticationUser user in authSection.Forms.Credentials.Users)
            {
                string password = authSection.Forms.Credentials.PasswordFormat == FormsAuthPasswordFormat.Clear ? user.Password : null;
                admins.Add(new AdminAccount(user.Name, password));
            }

            return admins;
        }

        /// <summary>
        /// Deletes an admin account
        /// </summary>
        /// <param name="adminDetails">The object representing the admin account to delete</param>
        public void DeleteAdmin(AdminAccount adminDetails)
        {
            authSection.Forms.Credentials.Users.Remove(adminDetails.Name);
            // The saved file takes effect once the application has restarted.
            Global.SaveConfiguration(configuration);
        }

        /// <summary>
        /// Adds a new admin account
        /// </summary>
        /// <param name="adminDetails">The properties of the new admin account</param>
        public void AddAdmin(AdminAccount adminDetails)
        {
            string password = ToStoredPassword(adminDetails.Password);

            // Unless the format is Clear, the hash is stored rather than the plain text.
            authSection.Forms.Credentials.Users.Add(new FormsAuthenticationUser(adminDetails.Name, password));
            
            Global.SaveConfiguration(configuration);            
        }

        /// <summary>
        /// Updates an existing admin account
        /// </summary>
        /// <param name="adminDetails">The properties of the existing admin account</param>
        public void UpdateAdmin(AdminAccount adminDetails)
        {
            string password = ToStoredPassword(adminDetails.Password);

            // The name must already exist. The indexer gives null for an unknown name, and the
            // assignment then throws.
            authSection.Forms.Credentials.Users[adminDetails.Name].Password = password;
                        
            Global.SaveConfiguration(configuration);
        }

        /// <summary>
        /// Gets a password as web.config stores it: as is for the Clear format, else hashed in that format
        /// </summary>
        /// <param name="password">The password as entered</param>
        /// <returns>Returns the password to store in the credentials</returns>
        private string ToStoredPassword(string password)
        {
            // The format name comes from the enum, so SHA1 passes "SHA1" as the algorithm name for
            // the hash.
            return authSection.Forms.Credentials.PasswordFormat == FormsAuthPasswordFormat.Clear ? password :
                FormsAuthentication.HashPasswordForStoringInConfigFile(password, authSection.Forms.Credentials.PasswordFormat.ToString());
        }

        #region Data Members

        System.Configuration.Configuration configuration;
        AuthenticationSection authSection;

        #endregion
    }
}
