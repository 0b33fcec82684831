using System;

namespace FTP2Web
{
    /// <summary>
    /// Thrown when the session is no longer valid; Global turns it into a new sign-in
    /// </summary>
    [Serializable]
    public class InvalidSessionException : Exception
    {
    }
}
