/*
 * Defines the JSON shapes the chat API binds and returns, covering chat creation, incoming
 * messages, status replies and conversation listings. Data-annotation attributes mark the values
 * that model validation demands, and Newtonsoft attributes fix JSON key names and enum text.
 * MOMTmessage is the message element shared by IncomingMessage and CreateChat, and its attachments
 * are APIAttachment entries.
 */
using ELLERIXChat.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

public class IncomingMessage
{
    [Required]
    public string chatid { get; set; }

    [Required]
    public List<MOMTmessage> message { get; set; }


    /// <summary>
    /// Typed as object, so any JSON value binds here, whereas CreateChat restricts custom tags to
    /// string pairs; Required rejects only a missing or null value.
    /// </summary>
    [Required]
    public object customtags { get; set; }
}

public class ChatMO
{
    [Required]
    public string SourceAddress { get; set; }

    [Required]
    public string TextMessage { get; set; }

    [Required]
    public string WinTransactionId { get; set; }

    [Required]
    public string DestinationAddress { get; set; }

    [Required]
    public string ServiceId { get; set; }

    [Required]
    public string NetworkId { get; set; }

    [Required]
    public string DateArrival { get; set; }

    [Required]
    public string TPTabId { get; set; }

    [Required]
    public string TPSeqId { get; set; }

    [Required]
    public string RequestId { get; set; }

    [Required]
    public string DateCreated { get; set; }

    /// <summary>
    /// As a non-nullable int, an omitted ChannelId binds as 0, which Required accepts.
    /// </summary>
    [Required]
    public int ChannelId { get; set; }

    [Required]
    public string JsonData { get; set; }

    [Required]
    public string ServiceKey { get; set; }

    [Required]
    public string SocialId { get; set; }

    public string Subject {get;set;}

    public string Filter {get;set; }

    /// <summary>
    /// JsonIgnore excludes this from both reading and writing JSON, so it can only be set in code.
    /// </summary>
    [JsonIgnore]
    public string Attachments { get; set; }

}

[Serializable]
public class TeamInfo
{
    [RequiredAttribute]
    public int teamid { set; get; }
    [RequiredAttribute]
    public int usergroupid { set; get; }
}

/// <summary>
/// Only status is required; chatid may be left null.
/// </summary>
public class ChatStatusResponse
{
    public string chatid { get; set; }

    [Required]
    public string status { get; set; }
}


public class Conversation
{
    public string chatid { get; set; }
    public string channel { get; set; }
    public string status { get; set; }
    public string userid { get; set; }
    public string useridentifier { get; set; }
    public string agentid { get; set; }
    public string asset { get; set; }
}

public class ChatMessages
{
    public string type { get; set; }
    public string date { get; set; }
    public string body { get; set; }
    public List<string> attachment { get; set; }
}

/// <summary>
/// Same fields as Conversation, except that asset is replaced by the message history.
/// </summary>
public class ChatConversation
{
    public string chatid { get; set; }
    public string channel { get; set; }
    public string status { get; set; }
    public string userid { get; set; }
    public string useridentifier { get; set; }
    public string agentid { get; set; }
    public List<ChatMessages> message { get; set; }
}

public class CreateChat
{
    /// <summary>
    /// sender profile id optional
    /// </summary>
    [JsonProperty("customerId")]
    public string customerId { get; set; }

    [JsonProperty("integrationId")]
    [SwaggerIgnore]
    public string integrationId { get; set; }

    [Required]
    public string channel { get; set; }

    /// <summary>
    /// for update
    /// </summary>
    public string chatid { get; set; }
    /// <summary>
    /// optional
    /// </summary>
    public string assignee { get; set; }

    [Required]
    public List<MOMTmessage> message { get; set; }

    /// <summary>
    /// Required rejects only a null dictionary, so an empty JSON object passes, while customtags
    /// below may be omitted entirely.
    /// </summary>
    [Required]
    public Dictionary<string, string> channelparams { get; set; }

    public Dictionary<string,string> customtags { get; set; }

}



public class MOMTmessage
{
    /// <summary>
    /// ISO 8601 date time.
    /// </summary>
    [Required]
    [MinLength(1)]
    public string date { get; set; }

    /// <summary>
    /// StringEnumConverter reads and writes the enum member name rather than its number, and
    /// EnumDataType makes validation reject values not defined in eMessageType.
    /// </summary>
    [DataMember(IsRequired = true)]
    [JsonConverter(typeof(StringEnumConverter))]
    [EnumDataType(typeof(eMessageType))]
    public eMessageType type { get; set; }

    public string text { get; set; }

    public List<APIAttachment> attachment { get; set; }
}

public class APIAttachment
{
    /// <summary>
    /// The explicit names keep the capitalised keys Url and Type even when a camel-case contract
    /// resolver is configured.
    /// </summary>
    [JsonProperty("Url")]
    public string Url { get; set; }

    [JsonProperty("Type")]
    public string Type { get; set; }
}

public class CreateChatResponse
{
    /// <summary>
    /// Unique number created for this conversation
    /// </summary>
    [Required]
    public string chatid { get; set; }
}

/// <summary>
/// Required on message rejects only a null list; an empty list still passes validation.
/// </summary>
public class MOMessageList
{
    [SwaggerIgnore]
    public string integrationid { get; set; }

    /// <summary>
    /// List of messages. It accepts one or more messages.
    /// </summary>
    [Required]
    public List<MOmessage> message { get; set; }
}

public class MOmessage
{
    /// <summary>
    /// ISO 8601 date. This is optional field
    /// </summary>
    [MinLength(1)]
    public string date { get; set; }

    /// <summary>
    /// Mobile message
    /// </summary>
    [Required]
    [MinLength(1)]
    public string text { get; set; }  
}
