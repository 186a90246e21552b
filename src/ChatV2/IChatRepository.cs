/*
 * Read-side contract for chats: one chat by id, or a page of chats, optionally filtered by
 * parameters and a where clause.
 */
using System.Collections.Generic;
using ELLERIXChat.Model;

namespace ELLERIXChat.Contract
{
    public interface IChatRepository
    {
        ChatDetailed GetChatDetails(int teamId, string chatId);
        ChatList GetChats(int teamId, int pageSize, int page);
        ChatList GetChats(int teamId, int pageSize, int page, Dictionary<string, object> sqlParams, string whereClause);
    }
}
