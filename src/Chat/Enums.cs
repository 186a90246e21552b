/*
 * Numeric codes shared across the chat code: channel ids, chat status and state codes, and
 * ChatStatus. ChatRepository.StatusId matches ChatStatus display names without regard to case to
 * turn status text into the ids 1 to 4. The second eChannel holds only EMAIL, with the same value
 * 5 as email above.
 */
using System.ComponentModel.DataAnnotations;

namespace ELLERIXChat.Model.Enums
{
    public enum eChannel
    {
        sms = 1,
        fb = 2,
        webchat = 3,
        twitter = 4,
        email = 5,
        wechat = 6,
        whatsapp = 7,
        skype = 8,
        generic = 9
    }

    public enum IMIChannelId
    {
        ERROR = -1,
        SMS = 1
    }

    public enum IMIChatStatus
    {
        CHAT_ACTIVE = 1,
        CHAT_ARCHIVE = 2,
        CHAT_TRANSFER = 3,
        CHAT_CLOSED = 4
    }

    public enum IMIChatState
    {
        SMS_TEAM_USAGE_FULL = -2,
        DB_FAILURE = -1,
        CHAT_INVALID_CHATID = 1
    }

    public enum ChatStatus
    {
        [Display(Name = "active")]
        active = 1,
        [Display(Name = "archived")]
        archived = 2,
        [Display(Name = "transferchat")]
        transferchat = 3,
        [Display(Name = "closed")]
        closed = 4
    }
}

namespace ELLERIXChat
{
    public enum eChannel
    {
        EMAIL = 5
    }
}
