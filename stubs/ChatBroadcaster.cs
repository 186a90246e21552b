// Stand-in for the agent console's real-time hub (ELLERIXChat ChatBroadcaster): appends each event it would push to logs/chatbroadcaster.log.
using Stubs;

namespace ELLERIXChat.SqlWrapper
{
    public static class ChatBroadcaster
    {
        private static void Send(string evt, params object[] args)
        {
            StubLog.Append("chatbroadcaster.log", StubLog.Stamp(evt + " " + string.Join("|", args)));
        }

        public static void Notify2Agent(int groupId, int teamId, string chatId, string historyId, bool flag)
        {
            Send("Notify2Agent", groupId, teamId, chatId, historyId, flag);
        }

        public static void Notify2Agent(int groupId, int teamId, int userId, string chatId, string evt, string msg)
        {
            Send("Notify2Agent", groupId, teamId, userId, chatId, evt, msg);
        }

        public static void Notify2AgentChatClose(int groupId, int chatGroupId, string chatId, string userId, string evt, string payload)
        {
            Send("Notify2AgentChatClose", groupId, chatGroupId, chatId, userId, evt, payload);
        }

        public static void Add2Active(int groupId, int teamId, string chatId, long agentUserId, bool flag)
        {
            Send("Add2Active", groupId, teamId, chatId, agentUserId, flag);
        }

        public static void Add2Q(int groupId, int teamId, string chatId)
        {
            Send("Add2Q", groupId, teamId, chatId);
        }

        public static void RemoveFromActive(int groupId, int teamId, string chatId, int userId)
        {
            Send("RemoveFromActive", groupId, teamId, chatId, userId);
        }

        public static void RemoveFromActive(int groupId, int teamId, string chatId, long userId, string msg)
        {
            Send("RemoveFromActive", groupId, teamId, chatId, userId, msg);
        }

        public static void RemoveFromQ(int groupId, int teamId, string chatId)
        {
            Send("RemoveFromQ", groupId, teamId, chatId);
        }
    }
}
