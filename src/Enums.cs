using System;

namespace FTP2Web
{
    /// <summary>
    /// The kind of an account.
    /// </summary>
    public enum AccountType
    {
        Group = 0,
        User = 1,
    }

    /// <summary>
    /// Flags that control the behaviour of a user account.
    /// </summary>
    [Flags]
    public enum AdsUserFlag
    {
        /// <summary>
        /// Each member is one bit, so flags combine with | and are tested with &amp;; for example
        /// NormalAccount | DontExpirePassword is 512 + 65536 = 66048. Bits 4 and 1024 are left
        /// unassigned here.
        /// </summary>
        Script = 1,
        AccountDisable = 2,
        HomeDirRequired = 8,
        Lockout = 16,
        PasswordNotRequired = 32,
        PasswordCantChange = 64,
        EncryptedTextPasswordAllowed = 128,
        TempDuplicateAccount = 256,
        NormalAccount = 512,
        InterdomainTrustAccount = 2048,
        WorkstationTrustAccount = 4096,
        ServerTrustAccount = 8192,
        DontExpirePassword = 65536,
        MnsLogonAccount = 131072,
        SmartcardRequired = 262144,
        TrustedForDelegation = 524288,
        NotDelegated = 1048576,
        UseDesKeyOnly = 2097152,
        DontReqiurePreauth = 4194304,
        PasswordExpired = 8388608,
        TrustedToAuthenticateForDelegation = 16777216,
    }

    /// <summary>
    /// The kind of a file system entry.
    /// </summary>
    public enum FileSystemType
    {
        File = 0,
        Directory = 1,
        ParentDirectory = 2,
    }

    /// <summary>
    /// The kind of a folder.
    /// </summary>
    public enum FolderType
    {
        Personal = 0,
        Common = 1,
    }

    /// <summary>
    /// The lock state of an entry.
    /// </summary>
    public enum LockStatus
    {
        NotLocked = 0,
        Locked = 1,
        LockedInherited = 2,
        LockedOther = 3,
    }
}
