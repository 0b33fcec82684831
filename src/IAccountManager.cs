using System.Collections.Generic;
namespace FTP2Web
{
    /// <summary>
    /// Provides unified interface to manage accounts.
    /// </summary>
    public interface IAccountManager
    {
        /// <summary>
        /// Get groups
        /// </summary>
        /// <returns></returns>
        List<GroupAccount> GetGroups();

        /// <summary>
        /// Gets the group by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        GroupAccount GetGroup(string name);
        
        /// <summary>
        /// Adds the group.
        /// </summary>
        /// <param name="groupDetails">The group details.</param>
        void AddGroup(GroupAccount groupDetails);
        
        /// <summary>
        /// Deletes the group.
        /// </summary>
        /// <param name="groupDetails">The group details.</param>
        void DeleteGroup(GroupAccount groupDetails);
        
        /// <summary>
        /// Updates the group.
        /// </summary>
        /// <param name="groupDetails">The group details.</param>
        void UpdateGroup(GroupAccount groupDetails);

        /// <summary>
        /// Gets users
        /// </summary>
        /// <returns></returns>
        List<UserAccount> GetUsers();

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        UserAccount GetUser(string name);

        /// <summary>
        /// Adds the user.
        /// </summary>
        /// <param name="userDetails">The user details.</param>
        void AddUser(UserAccount userDetails);
      
        /// <summary>
        /// Deletes the user.
        /// </summary>
        /// <param name="userDetails">The user details.</param>
        void DeleteUser(UserAccount userDetails);

        /// <summary>
        /// Updates the user.
        /// </summary>
        /// <param name="userDetails">The user details.</param>
        void UpdateUser(UserAccount userDetails);
    }
}
