using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Configuration;
using System.DirectoryServices;
using System.Security.Principal;
using System.Web.Security;
using System.Threading;

namespace FTP2Web
{
    public class Global : System.Web.HttpApplication
    {
        #region Synch Objects

        public static readonly object syncFolders;
        public static readonly object syncAccounts;

        #endregion

        #region Constructor

        /// <summary>
        /// The lock objects are created first because the AccountManager constructor locks
        /// syncAccounts. Created later, that lock would get null and throw. The cryptor field
        /// initializer runs before this body, so it is ready for the decryption below.
        /// </summary>
        static Global() 
        {
            syncFolders = new object();
            syncAccounts = new object();

            configuration = WebConfigurationManager.OpenWebConfiguration("~/");
            authSection = (AuthenticationSection)configuration.GetSection("system.web/authentication");

            string configDirectoryRoot = WebConfigurationManager.AppSettings["directoryRoot"];
            directoryRoot = !string.IsNullOrEmpty(configDirectoryRoot) ? configDirectoryRoot :
                string.Format("WinNT://{0},Computer", Environment.MachineName);

            authMode = ((AuthenticationSection)WebConfigurationManager.GetWebApplicationSection("system.web/authentication")).Mode;
                        
            adminManager = new AdminManager();
            folderManager = new FolderManager(HostingEnvironment.MapPath(WebConfigurationManager.AppSettings["foldersData"]));

            // Forms mode keeps accounts in an XML file; any other mode manages machine accounts
            // under directoryRoot.
            if (authMode == AuthenticationMode.Forms)
            {
                accountManager = new AccountManager(HostingEnvironment.MapPath(WebConfigurationManager.AppSettings["accountsData"]));
            }
            else
            {
                accountManager = new NTAccountManager(directoryRoot);
            }
            
            operationUser = WebConfigurationManager.AppSettings["operationAccountName"];
            operationPassword = null;

            // A missing or undecryptable setting leaves operationPassword null, so
            // IsOperationAccountDefined reports false.
            try
            {
                int retLen = 0;
                operationPassword = cryptor.DecryptString(HexEncoding.GetBytes(WebConfigurationManager.AppSettings["operationAccountPassword"], out retLen));
            }
            catch { }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Retrieves the user name of the currently logged in user in the application
        /// </summary>
        public static string CurrentUserName
        {
            get
            {
                string name = HttpContext.Current.User.Identity.Name;

                if (name.Contains("\\"))
                {
                    return name.Split('\\')[1];
                }
                else
                {
                    return name;
                }
            }
        }

        /// <summary>
        /// Retrieves the user name of the user running the ASP.NET process
        /// </summary>
        public static string ProcessUserName
        {
            get
            {
                string name = WindowsIdentity.GetCurrent().Name;

                if (name.Contains("\\"))
                {
                    return name.Split('\\')[1];
                }
                else
                {
                    return name;
                }
            }
        }

        /// <summary>
        /// Checks if the current logged in user has administrative privledges on the machine
        /// </summary>
        public static bool IsCurrentUserAdmin
        {
            get
            {
                WindowsPrincipal winPrincipal = HttpContext.Current.User as WindowsPrincipal;
                WindowsIdentity winIdentity = HttpContext.Current.User.Identity as WindowsIdentity;

                // Under Forms authentication the principal is not a Windows one, so this is always
                // false.
                if (winPrincipal == null || winIdentity == null)
                {
                    return false;
                }

                // Major version 6 and later use VistaTools; earlier versions use the built-in role
                // check.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    return VistaTools.IsUserAdmin(winIdentity);
                }
                else
                {
                    return winPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// Checks if the process running ASP.NET is has administrative privledges on the machine
        /// </summary>
        public static bool IsCurrentProcessAdmin
        {
            get
            {
                WindowsIdentity winIdentity = WindowsIdentity.GetCurrent();
                WindowsPrincipal winPrincipal = new WindowsPrincipal(winIdentity);

                if (winPrincipal == null || winIdentity == null)
                {
                    return false;
                }
                else
                {
                    return winPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// Gets or sets the host name of the website as would appear to FTP users in their FTP application
        /// </summary>
        public static string FtpHostName
        {
            get
            {
                if (configuration.AppSettings.Settings["ftpHostName"] != null)
                {
                    return configuration.AppSettings.Settings["ftpHostName"].Value;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                SetAppSetting("ftpHostName", value);
            }
        }

        /// <summary>
        /// Checks if the configured ftp store root is pointing to a IIS 7-based FTP site
        /// </summary>
        public static bool IsFtp7
        {
            get
            {
                // Any store root without "MSFTPSVC" is treated as an FTP 7 path, whose site sits
                // under a web server node.
                return !FtpStoreRoot.Contains("MSFTPSVC");
            }
        }

        /// <summary>
        /// Gets the name of the FTP Site using the ftp store root configured in the website
        /// </summary>
        public static string FtpSiteName
        {
            get
            {
                string schemaName = IsFtp7 ? "IIsWebServer" : "IIsFtpServer";
                DirectoryEntry deFtpServer = new DirectoryEntry(FtpStoreRoot);

                try
                {
                    do
                    {
                        // The using disposes the entry being left. deFtpServer then holds its
                        // parent, which the finally disposes.
                        using (DirectoryEntry child = deFtpServer)
                        {
                            deFtpServer = deFtpServer.Parent;
                        }
                    }
                    while (String.Compare(deFtpServer.SchemaClassName, schemaName, true) != 0);

                    return deFtpServer.Properties["ServerComment"].Value.ToString();
                }
                catch
                {
                    // Any failure, including a missing ServerComment, returns null rather than
                    // throwing.
                    return null;
                }
                finally
                {
                    deFtpServer.Dispose();
                }
            }
        }

        /// <summary>
        /// Stops the FTP using the ftp store root configured in the website
        /// </summary>
        public static void StopFtpSite()
        {
            string schemaName = IsFtp7 ? "IIsWebServer" : "IIsFtpServer";
            DirectoryEntry deFtpServer = new DirectoryEntry(FtpStoreRoot);

            try
            {
                do
                {
                    using (DirectoryEntry child = deFtpServer)
                    {
                        deFtpServer = deFtpServer.Parent;
                    }
                }
                while (String.Compare(deFtpServer.SchemaClassName, schemaName, true) != 0);

                // Errors are swallowed, so a failed stop gives the caller no sign.
                deFtpServer.Invoke("Stop",null);
            }
            catch { }
            finally
            {
                deFtpServer.Dispose();
            }
        }

        /// <summary>
        /// Starts the FTP site using the ftp store root configured in the website
        /// </summary>
        public static void StartFtpSite()
        {
            string schemaName = IsFtp7 ? "IIsWebServer" : "IIsFtpServer";
            DirectoryEntry deFtpServer = new DirectoryEntry(FtpStoreRoot);

            try
            {
                do
                {
                    using (DirectoryEntry child = deFtpServer)
                    {
                        deFtpServer = deFtpServer.Parent;
                    }
                }
                while (String.Compare(deFtpServer.SchemaClassName, schemaName, true) != 0);

                // Errors are swallowed, so a failed start gives the caller no sign.
                deFtpServer.Invoke("Start", null);
            }
            catch { }
            finally
            {
                deFtpServer.Dispose();
            }
        }

        /// <summary>
        /// Gets the authentication mode that the application is currently running in (Forms or Windows)
        /// </summary>
        public static AuthenticationMode AuthenticationMode { get { return Global.authMode; } }

        /// <summary>
        /// Retrieves the admin manager for the site
        /// </summary>
        public static AdminManager AdminManager { get { return Global.adminManager; } }

        /// <summary>
        /// Retrieves the folder manager for the site
        /// </summary>
        public static FolderManager FolderManager { get { return Global.folderManager; } }

        /// <summary>
        /// Retrieves the account manager for the site
        /// </summary>
        public static IAccountManager AccountManager { get { return Global.accountManager; } }

        /// <summary>
        /// Retrieves the operation account username as configured in the web.config file
        /// </summary>
        public static string OperationUser { get { return Global.operationUser; } }

        /// <summary>
        /// Retrieves the operation account password as configured in the web.config file
        /// </summary>
        public static string OperationPassword { get { return Global.operationPassword; } }
        
        /// <summary>
        /// Checks if the operation account has been defined in the web.config file
        /// </summary>
        public static bool IsOperationAccountDefined
        {
            get
            {
                // Both the name and the decrypted password must be present.
                if (string.IsNullOrEmpty(operationUser) || string.IsNullOrEmpty(operationPassword))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Retrieves the directory root that was defined in the web.config file
        /// </summary>
        public static string DirectoryRoot { get { return Global.directoryRoot; } }

        /// <summary>
        /// Retrieves or sets the directory root in the web.config file
        /// </summary>
        public static string DirectoryRootInConfig
        {
            get
            {
                // The key must exist in appSettings; a missing key makes Settings return null, and
                // this throws.
                return configuration.AppSettings.Settings["directoryRoot"].Value;
            }
            set
            {
                configuration.AppSettings.Settings["directoryRoot"].Value = value;
                // Save without a restart, unlike SaveConfiguration.
                configuration.Save();
            }
        }

        /// <summary>
        /// Retrieves or sets the website data store root as configured in the web.config file
        /// </summary>
        public static string DataStoreRoot
        {
            get
            {
                return configuration.AppSettings.Settings["dataStoreRoot"].Value;
            }
            set
            {
                configuration.AppSettings.Settings["dataStoreRoot"].Value = value;
                configuration.Save();
            }
        }

        /// <summary>
        /// Retrieves or sets the location where demo user folders should exist, in demo mode
        /// </summary>
        public static string DemoStoreRoot
        {
            get
            {
                if (configuration.AppSettings.Settings["demoStoreRoot"] != null)
                {
                    return configuration.AppSettings.Settings["demoStoreRoot"].Value;
                }
                else
                {
                    // The fallback is used only when the key is absent.
                    return "C:\\FTP2WebData";
                }
            }
            set
            {
                SetAppSetting("demoStoreRoot", value);
            }
        }

        /// <summary>
        /// Retrieves or sets the ftp store root as configured in the web.config file
        /// </summary>
        public static string FtpStoreRoot
        {
            get
            {
                return configuration.AppSettings.Settings["ftpStoreRoot"].Value;
            }
            set
            {
                configuration.AppSettings.Settings["ftpStoreRoot"].Value = value;
                configuration.Save();
            }
        }

        /// <summary>
        /// Retrieves or sets whether public registration is allowed or not, as configured in the web.config file
        /// </summary>
        public static bool AllowRegistration
        {
            get
            {
                // bool.Parse accepts only "true" or "false" in any case and throws on a missing
                // key or other text; the setter writes "True" or "False".
                return bool.Parse(configuration.AppSettings.Settings["allowRegistration"].Value);
            }
            set
            {
                configuration.AppSettings.Settings["allowRegistration"].Value = value.ToString();
                configuration.Save();
            }
        }
        /// <summary>
        /// Retrieves or sets whether web folder browsing is allowed or not, as configured in the web.config file
        /// </summary>
        public static bool EnableFolderBrowser
        {
            get
            {
                return bool.Parse(configuration.AppSettings.Settings["enableFolderBrowser"].Value);
            }
            set
            {
                configuration.AppSettings.Settings["enableFolderBrowser"].Value = value.ToString();
                configuration.Save();
            }
        }

        /// <summary>
        /// Retrieves or sets whether users can create new folders or not, as configured in the web.config file
        /// </summary>
        public static bool AllowCreateFolders
        {
            get
            {
                return bool.Parse(configuration.AppSettings.Settings["allowCreateFolders"].Value);
            }
            set
            {
                configuration.AppSettings.Settings["allowCreateFolders"].Value = value.ToString();
                configuration.Save();
            }
        }

        /// <summary>
        /// Retrieves or sets whether deleting ftp account will automatically delete the user folders
        /// from the file system, as configured in the web.config file
        /// </summary>
        public static bool DeleteFilesystemDirectories
        {
            get
            {
                return bool.Parse(configuration.AppSettings.Settings["deleteFilesystemDirectories"].Value);
            }
            set
            {
                configuration.AppSettings.Settings["deleteFilesystemDirectories"].Value = value.ToString();
                configuration.Save();
            }
        }
        /// <summary>
        /// Retrieves or sets whether deleting ftp account will automatically delete the user's ftp
        /// folders from IIS, as configured in the web.config file
        /// </summary>
        public static bool DeleteFtpDirectories
        {
            get
            {
                return bool.Parse(configuration.AppSettings.Settings["deleteFtpDirectories"].Value);
            }
            set
            {
                configuration.AppSettings.Settings["deleteFtpDirectories"].Value = value.ToString();
                configuration.Save();
            }
        }

        /// <summary>
        /// Checks if the website is running in demo mode
        /// </summary>
        public static bool DemoMode
        {
            get
            {
                // An absent key means demo mode is off.
                if (configuration.AppSettings.Settings["demoMode"] != null)
                {
                    return bool.Parse(configuration.AppSettings.Settings["demoMode"].Value);
                }
                else
                {
                    return false;
                }
            }
            set
            {
                SetAppSetting("demoMode", value.ToString());
            }
        }

        public static string Metadata
        {
            get
            {
                if (configuration.AppSettings.Settings["licenseKey"] == null)
                {
                    return null;
                }
                else
                {
                    // Returns null both when the key is absent and when decryption fails.
                    return DecryptFromHexString(
                        configuration.AppSettings.Settings["licenseKey"].Value);
                }
            }
            set
            {
                // Only an existing key is updated; without one, the value is dropped.
                if (configuration.AppSettings.Settings["licenseKey"] != null)
                {
                    configuration.AppSettings.Settings["licenseKey"].Value =
                        EncryptToHexString(value);

                    SaveConfiguration(configuration);
                }
            }
        }

        /// <summary>
        /// Saves a web.config opened by the application whole (Mono drops the sections that another open copy
        /// has read), then restarts the application so that the saved settings take effect, as IIS does
        /// </summary>
        /// <param name="config">The opened web.config</param>
        public static void SaveConfiguration(System.Configuration.Configuration config)
        {
            // Full mode writes every section, so a copy missing sections another open copy has
            // read does not lose them.
            config.Save(ConfigurationSaveMode.Full);
            // The unload runs on a pool thread after a one-second sleep, so the calling request is
            // not blocked by the restart.
            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(1000); HttpRuntime.UnloadAppDomain(); });
        }

        /// <summary>
        /// Sets an application setting in the web.config file, adding it when absent, and saves the file
        /// </summary>
        /// <param name="key">The key of the setting</param>
        /// <param name="value">The new value</param>
        private static void SetAppSetting(string key, string value)
        {
            if (configuration.AppSettings.Settings[key] == null)
            {
                configuration.AppSettings.Settings.Add(key, value);
            }
            else
            {
                configuration.AppSettings.Settings[key].Value = value;
            }
            // A plain Save: no restart follows, and values cached at startup keep their old
            // content.
            configuration.Save();
        }

        /// <summary>
        /// Encrypts a string to a hexadecimal string value
        /// </summary>
        /// <param name="data">The data to encrypt</param>
        /// <returns>Returns the encrypted data value</returns>
        public static string EncryptToHexString(string data)
        {
            try
            {
                // Any failure gives null instead of an exception.
                return HexEncoding.ToString(cryptor.EncryptString(data));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decrypts a hexadecimal string into a string value
        /// </summary>
        /// <param name="hexString">The hexadecimal string to decrypt</param>
        /// <returns>Returns the original decrypted data string value</returns>
        public static string DecryptFromHexString(string hexString)
        {
            try
            {
                int len;

                return cryptor.DecryptString(
                    HexEncoding.GetBytes(hexString, out len));
            }
            catch
            {
                // Bad hex or a failed decryption gives null.
                return null;
            }
        }

        #endregion

        #region Application Events

        protected void Application_Start(object sender, EventArgs e)
        {
            Application["SessionCount"] = 0;
        }

        protected void Session_Start(object sender, EventArgs e)
        {
            // The lock keeps concurrent session starts and ends from losing counts.
            Application.Lock();
            // The null check covers sessions that start before Application_Start has set the
            // count.
            if (Application["SessionCount"] != null)
            {
                Application["SessionCount"] = (int)Application["SessionCount"] + 1;
            }
            Application.UnLock();
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // Redirect any invalid session exceptions to a new session
            if (Server.GetLastError() is InvalidSessionException)
            {
                if (Global.AuthenticationMode == AuthenticationMode.Forms)
                {
                    // Forms users are signed out and sent back to the login page to get a new
                    // session.
                    FormsAuthentication.SignOut();
                    FormsAuthentication.RedirectToLoginPage();
                }
                else
                {
                    HttpContext.Current.Response.StatusCode = 401;
                    HttpContext.Current.Response.Redirect("Logout.aspx");
                }

                // Clearing the error stops the default error page from replacing the redirect.
                Server.ClearError();
            }
        }

        protected void Session_End(object sender, EventArgs e)
        {
            Application.Lock();
            if (Application["SessionCount"] != null)
            {
                Application["SessionCount"] = (int)Application["SessionCount"] - 1;
            }
            Application.UnLock();
        }

        protected void Application_End(object sender, EventArgs e)
        {

        }

        #endregion

        #region Data Members

        private static readonly System.Configuration.Configuration configuration;
        private static readonly AuthenticationSection authSection;
        private static readonly string directoryRoot;
        private static readonly AuthenticationMode authMode;

        private static readonly AdminManager adminManager;
        private static readonly FolderManager folderManager;
        private static readonly IAccountManager accountManager;

        private static readonly string operationUser;
        private static readonly string operationPassword;
        private static readonly Cryptor cryptor = new Cryptor();

        #endregion

        public static void TraceData(string name, object value)
        {
            System.IO.StreamWriter writer = new System.IO.StreamWriter(
                HostingEnvironment.MapPath("~/debug.txt"), true);
              
            // An empty string value writes only the name; any other value writes "name - value".
            if((value is string) && string.IsNullOrEmpty((string)value))
            {
                writer.WriteLine(name);
            }
            else
            {
                writer.WriteLine(string.Format("{0} - {1}", name, value));
            }
            
            writer.Close();
        }

    }
}
