using System;

namespace FTP2Web
{
    /// <summary>
    /// Thrown when the session is no longer valid; Global turns it into a new sign-in
    /// </summary>
    [Serializable]
    public class InvalidSessionException : Exception
    {
        /// <summary>
        /// Creates the exception with the default message
        /// </summary>
        public InvalidSessionException() { }

        /// <summary>
        /// Creates the exception with a message
        /// </summary>
        public InvalidSessionException(string message) : base(message) { }
    }
}
