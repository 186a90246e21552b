/*
 * Request and response shapes for the version 2 chat procedures, plus the fields a chat search may
 * filter on. ChatRepository fills ChatDetailed and ChatList from stored procedure results and
 * reads UpdateChatDetails when changing a chat. DataUtil.ParamMetaInfo reads the filter enum's
 * attributes to decide each field's value type, length and allowed comparison operators.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ELLERIXChat.Data;

namespace ELLERIXChat.Model
{
    /// <summary>
    /// Payload for a new chat: channel, asset and destination ids, an optional new customer and its
    /// starting messages.
    /// </summary>
    public class Chat
    {
        public string ChatId { get; set; }
        public string Channel { get; set; }
        public string AssetId { get; set; }
        public string DestinationId { get; set; }
        public string Subject { get; set; }
        public string ThreadId { get; set; }
        public string Assignee { get; set; }
        public NewCustomer NewCustomer { get; set; }
        public List<ChatMessage> Messages { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, string> Other_details { get; set; }
    }

    public class NewCustomer
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Locale { get; set; }
        public string Gender { get; set; }
        public string ProfileUrl { get; set; }
    }

    public class ChatMessage
    {
        public global::eMessageType Type { get; set; }
        public string Text { get; set; }
        public DateTime Timestamp { get; set; }
        public global::APIAttachment Attachment { get; set; }
    }

    /// <summary>
    /// Partial update. An empty Status sends status 0, and a non-empty one must equal a ChatStatus
    /// display name, ignoring case, or UpdatechatStatus throws. Tags are trimmed and deduplicated,
    /// and Other_details are saved only when the update returns 100.
    /// </summary>
    public class UpdateChatDetails
    {
        public string Status { get; set; }
        public string AliasId { get; set; }
        public string Assignee { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, string> Other_details { get; set; }
    }

    public class ChatDetailed
    {
        public string ChatId { get; set; }
        public string Channel { get; set; }
        public string Status { get; set; }
        public string AssetId { get; set; }
        public string DestinationId { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Assignee { get; set; }
        public string Subject { get; set; }
        public string ThreadId { get; set; }
        public string AliasId { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, string> Other_details { get; set; }
        /// <summary>
        /// Nullable because ToChats reads these columns with as DateTime?, which yields null for
        /// database nulls.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }

    public class ChatList
    {
        public List<ChatDetailed> Chats { get; set; }
        public int TotalCount { get; set; }
        public PaginationLinks Links { get; set; }
    }

    public class PagingReq
    {
        public int? Page { get; set; }
    }

    /// <summary>
    /// Member names are the snake_case filter keys; RevertFromSnakeCase turns created_on into
    /// CreatedOn. Members without AllowedOperators get the default of equal and not_equal, while
    /// created_on allows equal and the four ordering comparisons but not not_equal.
    /// </summary>
    public enum ChatFiltrationCriteria
    {
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 50)]
        chat_id,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 20)]
        channel,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 20)]
        status,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 250)]
        asset_id,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 250)]
        destination_id,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 250)]
        customer_id,
        [ParamMetaInfo(DataType = SearchParamDataType.String, MaxLength = 200)]
        assignee,
        [ParamMetaInfo(DataType = SearchParamDataType.DateTime, SqlDbType = SqlDbType.DateTime, AllowedOperators = OperatorMappings.equal | OperatorMappings.less | OperatorMappings.less_or_equal | OperatorMappings.greater | OperatorMappings.greater_or_equal)]
        created_on
    }
}
