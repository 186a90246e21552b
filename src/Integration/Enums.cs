/*
 * Declares enums used across the chat code. eRuleType numbers six chat events from 1.
 * enum_api_ce_event_type lists similarly named events in the same order with implicit values from
 * 0, so casting between them by value shifts each by one.
 */
namespace GarroNor.Exceptions
{
    public enum SqlNoException
    {
        Return_NoException = 0
    }
}

namespace GarroNor.Models
{
    public enum eRuleStatusActions
    {
        Enabled = 1
    }

    public enum eRuleType
    {
        CE_ChatCreated = 1,
        CE_ChatTransfered = 2,
        CE_CustomerUnattended = 3,
        CE_ChatPicked = 4,
        CE_ChatClosed = 5,
        CE_ChatResumed = 6
    }
}

namespace ELLERIXChat.Data
{
    public enum enum_api_ce_event_type
    {
        chat_created,
        chatTransferred,
        customer_unattended,
        chatPicked,
        chat_closed,
        chat_reopen
    }
}

namespace ELLERIXChat.Model
{
    public enum CustomerIdType
    {
        PHONENUMBER = 1
    }

    public enum QueueStatus
    {
        UNASSIGNED = 0
    }
}
