/*
 * Defines the input and output models of the agent and user API. AgentPostParams extends
 * AgentPutParams, so creating a record needs login, name and e-mail on top of the fields an update
 * accepts. The data annotations on these models drive model validation. UserDetailedInfo adds
 * nothing to AgentDetailedInfo. UserFiltrationCriteria tags each searchable field with its data
 * type, maximum length and database column, and marks whether the value is wrapped in single
 * quotes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ELLERIXChat.Data;

namespace ELLERIXChat.Model
{
    public class AgentPostParams : AgentPutParams
    {
        [Required]
        [StringLength(200)]
        public string LoginId { get; set; }

        [Required]
        [StringLength(100)]
        public string FirstName { get; set; }

        [StringLength(100)]
        public string LastName { get; set; }

        [Required]
        [EmailAddress]
        [StringLength(250)]
        public string Email { get; set; }
    }

    public class AgentPutParams
    {
        [Required]
        [StringLength(100)]
        public string BusinessKey { get; set; }

        /// <summary>
        /// Optional. When it is empty, the repository sends BusinessKey in its place.
        /// </summary>
        [StringLength(100)]
        public string LocationKey { get; set; }

        /// <summary>
        /// On add, a missing value counts as true; on update, null is passed to the database
        /// unchanged.
        /// </summary>
        public bool? AcceptingChats { get; set; }
    }

    public class AgentDetailedInfo
    {
        public int Id { get; set; }
        public string LoginId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string BusinessKey { get; set; }
        public string LocationKey { get; set; }
        public bool AcceptingChats { get; set; }
        /// <summary>
        /// Holds the UserStatus name (offline, online or away) mapped from the numeric status
        /// column.
        /// </summary>
        public string Status { get; set; }
    }

    public class AgentsDetailInfo
    {
        public List<AgentDetailedInfo> Agents { get; set; }
    }

    public class UserDetailedInfo : AgentDetailedInfo
    {
    }

    public class UsersDetailInfo
    {
        public List<UserDetailedInfo> Users { get; set; }
        public PaginationLinks Links { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// The values match the numeric status column. Any other number would show in Status as digits,
    /// because Enum.ToString prints undefined values that way.
    /// </summary>
    public enum UserStatus
    {
        offline = 0,
        online = 1,
        away = 2
    }

    public enum UserFiltrationCriteria
    {
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 200, DBColumnName = "u.loginid", WrapBySingleQuotes = true)]
        login_id,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 100, DBColumnName = "u.firstname", WrapBySingleQuotes = true)]
        first_name,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 100, DBColumnName = "u.lastname", WrapBySingleQuotes = true)]
        last_name,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 250, DBColumnName = "u.email", WrapBySingleQuotes = true)]
        email,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 100, DBColumnName = "u.businesskey", WrapBySingleQuotes = true)]
        business_key,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 100, DBColumnName = "u.locationkey", WrapBySingleQuotes = true)]
        location_key,
        /// <summary>
        /// Unlike the string criteria, this boolean one sets no MaxLength and no
        /// WrapBySingleQuotes.
        /// </summary>
        [ParamMetaInfo(DataType = SearchParamDataType.Bool, DBColumnName = "u.isacceptchats")]
        accepting_chats
    }
}
