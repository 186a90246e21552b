/*
 * Contract for storing agents and users by team. It adds, updates and reads single records and
 * lists agents filtered by accepting-chats flag and status. It pages users, optionally with an
 * extra filter clause. UpdateUser returns the refreshed record through an out parameter.
 */
using ELLERIXChat.Model;

namespace ELLERIXChat.Contract
{
    public interface IUserRepository
    {
        AgentDetailedInfo AddAgent(int userGroupId, int teamId, AgentPostParams agent);
        bool UpdateAgent(int userGroupId, int teamId, int id, AgentPutParams agent);
        bool UpdateUser(int userGroupId, int teamId, int id, AgentPutParams agent, out UserDetailedInfo user);
        AgentDetailedInfo GetAgent(int teamId, int id);
        AgentsDetailInfo GetAgents(int teamId, bool? acceptingChats, int? status);
        UserDetailedInfo AddUser(int userGroupId, int teamId, AgentPostParams user);
        UserDetailedInfo GetUser(int teamId, int id);
        UsersDetailInfo GetUsers(int teamId, int pageSize, int page);
        UsersDetailInfo GetUsers(int teamId, int pageSize, int page, string whereClause);
    }
}
