using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;

namespace FTP2Web
{
    /// <summary>
    /// A file or folder shown in the file browser, lockable through its Windows ACL
    /// </summary>
    public class FileSystemItem
    {
        #region Properties

        /// <summary>
        /// Gets the name of the item ("[..]" for the parent directory)
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// Gets the full path of the item
        /// </summary>
        public string FullName { get { return fullName; } }

        /// <summary>
        /// Gets the kind of the item
        /// </summary>
        public FileSystemType Type { get { return type; } }

        /// <summary>
        /// Gets the length of a file in bytes, null for folders
        /// </summary>
        public long? Size { get { return size; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the item of a file or folder path
        /// </summary>
        public FileSystemItem(string fullPath)
            : this(fullPath, Directory.Exists(fullPath) ? FileSystemType.Directory : FileSystemType.File) { }

        /// <summary>
        /// Creates an item of the given kind
        /// </summary>
        internal FileSystemItem(string fullPath, FileSystemType type)
        {
            this.fullName = fullPath;
            this.type = type;
            this.name = type == FileSystemType.ParentDirectory ? "[..]" : Path.GetFileName(fullPath);
            if (type == FileSystemType.File)
            {
                size = new FileInfo(fullPath).Length;
            }
        }

        #endregion

        #region Locking

        /// <summary>
        /// Gets the lock state of the item from the deny rules of its ACL
        /// </summary>
        public LockStatus GetLockStatus()
        {
            if (Global.AuthenticationMode == AuthenticationMode.Forms)
            {
                return LockStatus.NotLocked;
            }

            FileSystemSecurity security = GetSecurity();
            bool locked = false;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Deny && rule.IdentityReference == everyone &&
                    (rule.FileSystemRights & lockRights) == lockRights)
                {
                    if (rule.IsInherited)
                    {
                        return LockStatus.LockedInherited;
                    }
                    locked = true;
                }
            }

            if (!locked)
            {
                return LockStatus.NotLocked;
            }
            return security.GetOwner(typeof(SecurityIdentifier)) == CurrentUser ?
                LockStatus.Locked : LockStatus.LockedOther;
        }

        /// <summary>
        /// Denies writing and deleting to everyone; the current user becomes the owner, who may unlock
        /// </summary>
        public void Lock()
        {
            FileSystemSecurity security = GetSecurity();
            security.SetOwner(CurrentUser);
            security.AddAccessRule(CreateLockRule());
            SetSecurityAsRestorer(security);
        }

        /// <summary>
        /// Removes the lock set by Lock
        /// </summary>
        public void Unlock()
        {
            FileSystemSecurity security = GetSecurity();
            security.RemoveAccessRule(CreateLockRule());
            SetSecurity(security);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The signed-in Windows user (the page may impersonate the operation account meanwhile)
        /// </summary>
        private static SecurityIdentifier CurrentUser
        {
            get
            {
                return ((WindowsIdentity)HttpContext.Current.User.Identity).User;
            }
        }

        private FileSystemAccessRule CreateLockRule()
        {
            InheritanceFlags inheritance = type == FileSystemType.File ? InheritanceFlags.None :
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            return new FileSystemAccessRule(everyone, lockRights, inheritance, PropagationFlags.None, AccessControlType.Deny);
        }

        private FileSystemSecurity GetSecurity()
        {
            if (type == FileSystemType.File)
            {
                return File.GetAccessControl(fullName);
            }
            return Directory.GetAccessControl(fullName);
        }

        private void SetSecurity(FileSystemSecurity security)
        {
            if (type == FileSystemType.File)
            {
                File.SetAccessControl(fullName, (FileSecurity)security);
            }
            else
            {
                Directory.SetAccessControl(fullName, (DirectorySecurity)security);
            }
        }

        /// <summary>
        /// Sets the ACL with SeRestorePrivilege enabled in the token of the thread (or of the process when it does not
        /// impersonate), so that an owner that is not in the token may be set; the privilege is left as it was afterwards
        /// </summary>
        private void SetSecurityAsRestorer(FileSystemSecurity security)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query))
            {
                TOKEN_PRIVILEGES enable = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                TOKEN_PRIVILEGES previous;
                int length;
                if (!LookupPrivilegeValue(null, "SeRestorePrivilege", out enable.Luid) ||
                    !AdjustTokenPrivileges(identity.Token, false, ref enable, Marshal.SizeOf(enable), out previous, out length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                try
                {
                    SetSecurity(security);
                }
                finally
                {
                    AdjustTokenPrivileges(identity.Token, false, ref previous, Marshal.SizeOf(previous), out enable, out length);
                }
            }
        }

        #endregion

        #region Advapi32 interop

        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
            int bufferLength, out TOKEN_PRIVILEGES previousState, out int returnLength);

        #endregion

        #region Data Members

        private static readonly SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        private const FileSystemRights lockRights = FileSystemRights.Write | FileSystemRights.Delete;

        private string name;
        private string fullName;
        private FileSystemType type;
        private long? size;

        #endregion
    }
}
