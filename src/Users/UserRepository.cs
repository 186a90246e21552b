/*
 * Stores and reads chat agents and users through stored procedures on the chat database. Add and
 * update read a RETVAL out-parameter: 100 means success, 102 to 104 become exceptions carrying
 * message keys, and any other code yields null or false. After a successful add or update, the
 * record is read back with SPCHAT_API_USER_GET. ToUsers maps every result row into the agent or
 * user model. Searching users returns one page plus a total count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ELLERIX.SqlWrapper;
using ELLERIXChat.Classes;
using ELLERIXChat.Contract;
using ELLERIXChat.Model;
using GarroNor;
using GarroNor.Utils;

namespace ELLERIXChat.Data
{
    public class UserRepository : IUserRepository
    {
        public AgentDetailedInfo AddAgent(int userGroupId, int teamId, AgentPostParams agent)
        {
            int id = Add(userGroupId, teamId, agent);
            // Add returns 0 for any unsuccessful code that ThrowOnKeyError lets through, and that
            // 0 becomes null here instead of a read.
            return id == 0 ? null : GetAgent(teamId, id);
        }

        public UserDetailedInfo AddUser(int userGroupId, int teamId, AgentPostParams user)
        {
            int id = Add(userGroupId, teamId, user);
            return id == 0 ? null : GetUser(teamId, id);
        }

        public bool UpdateAgent(int userGroupId, int teamId, int id, AgentPutParams agent)
        {
            int retVal;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("GROUPID", SqlType.INT, userGroupId);
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("USERID", SqlType.INT, id);
                dbFactory.AddInParam("BUSINESSKEY", SqlType.nVARCHAR, agent.BusinessKey);
                // An empty location key falls back to the business key. For example, BusinessKey
                // "B1" with LocationKey "" sends LOCATIONKEY "B1". Add applies the same rule.
                dbFactory.AddInParam("LOCATIONKEY", SqlType.nVARCHAR, string.IsNullOrEmpty(agent.LocationKey) ? agent.BusinessKey : agent.LocationKey);
                // A null AcceptingChats is sent unchanged, unlike Add, which defaults it to true.
                dbFactory.AddInParam("ISACCEPTCHATS", SqlType.BIT, agent.AcceptingChats);
                dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                dbFactory.RunProc("SPCHAT_API_USER_UPDATE");
                // Convert.ToString turns a DBNull RETVAL into an empty string before GetInt reads
                // it.
                retVal = Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
            }
            // Error codes are checked before the bool is built, so codes 102 to 104 surface as
            // exceptions rather than as false.
            ThrowOnKeyError(retVal);
            return retVal == 100;
        }

        public bool UpdateUser(int userGroupId, int teamId, int id, AgentPutParams agent, out UserDetailedInfo user)
        {
            // Reads the user back only after a successful update. The out value is null when the
            // update fails or no row comes back, and the return value mirrors that.
            user = UpdateAgent(userGroupId, teamId, id, agent) ? GetUser(teamId, id) : null;
            return user != null;
        }

        public AgentDetailedInfo GetAgent(int teamId, int id)
        {
            // FirstOrDefault gives null when the procedure returns no row.
            return ToUsers<AgentDetailedInfo>(GetUserRow(teamId, id)).FirstOrDefault();
        }

        public UserDetailedInfo GetUser(int teamId, int id)
        {
            return ToUsers<UserDetailedInfo>(GetUserRow(teamId, id)).FirstOrDefault();
        }

        public AgentsDetailInfo GetAgents(int teamId, bool? acceptingChats, int? status)
        {
            DataTable dt;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("ISACCEPTCHATS", SqlType.BIT, acceptingChats);
                dbFactory.AddInParam("STATUS", SqlType.INT, status);
                dbFactory.RunProc("SPCHAT_API_USERS_GET", out dt);
            }
            return new AgentsDetailInfo { Agents = ToUsers<AgentDetailedInfo>(dt) };
        }

        public UsersDetailInfo GetUsers(int teamId, int pageSize, int page)
        {
            return GetUsers(teamId, pageSize, page, "");
        }

        public UsersDetailInfo GetUsers(int teamId, int pageSize, int page, string whereClause)
        {
            DataSet ds;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("PAGESIZE", SqlType.INT, pageSize);
                // Pages below 1 are raised to 1, so page 0 or -3 is sent as 1. pageSize is sent
                // unchecked.
                dbFactory.AddInParam("PAGE", SqlType.INT, page < 1 ? 1 : page);
                dbFactory.AddInParam("WHERECLAUSE", SqlType.nTEXT, whereClause ?? "");
                dbFactory.RunProc("SPCHAT_API_USERS_SEARCH", out ds, 2);
            }
            // Tables[0] is read as the page rows and Tables[1].Rows[0] as totalcount, so the
            // procedure must return both tables, the second with a row. Links is left null.
            return new UsersDetailInfo
            {
                Users = ToUsers<UserDetailedInfo>(ds.Tables[0]),
                TotalCount = Convert.ToInt32(ds.Tables[1].Rows[0]["totalcount"])
            };
        }

        private int Add(int userGroupId, int teamId, AgentPostParams agent)
        {
            int retVal, id;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("GROUPID", SqlType.INT, userGroupId);
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("LOGINID", SqlType.nVARCHAR, agent.LoginId);
                dbFactory.AddInParam("EMAIL", SqlType.nVARCHAR, agent.Email);
                dbFactory.AddInParam("FIRSTNAME", SqlType.nVARCHAR, agent.FirstName);
                dbFactory.AddInParam("LASTNAME", SqlType.nVARCHAR, agent.LastName ?? "");
                dbFactory.AddInParam("BUSINESSKEY", SqlType.nVARCHAR, agent.BusinessKey);
                dbFactory.AddInParam("LOCATIONKEY", SqlType.nVARCHAR, string.IsNullOrEmpty(agent.LocationKey) ? agent.BusinessKey : agent.LocationKey);
                // Defaults to accepting chats when the caller leaves the flag out.
                dbFactory.AddInParam("ISACCEPTCHATS", SqlType.BIT, agent.AcceptingChats ?? true);
                dbFactory.AddInParam("REQTIME", SqlType.DATETIME, CustomTime.Get());
                dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                dbFactory.AddOutParam("USERID", SqlType.INT, 4);
                dbFactory.RunProc("SPCHAT_API_USER_ADD");
                retVal = Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
                id = Convert.ToString(dbFactory.GetOutValue("USERID")).GetInt();
            }
            ThrowOnKeyError(retVal);
            // A code that is neither 100 nor an error code, such as 101, gives 0, which callers
            // treat as no record.
            return retVal == 100 ? id : 0;
        }

        /// <summary>
        /// Turns codes 102, 103 and 104 into exceptions whose message is the matching MessageKeys
        /// constant. Any other code, including 100, returns without effect.
        /// </summary>
        private static void ThrowOnKeyError(int retVal)
        {
            switch (retVal)
            {
                case 102:
                    throw new Exception(MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID);
                case 103:
                    throw new Exception(MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID);
                case 104:
                    throw new Exception(MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT);
            }
        }

        private static DataTable GetUserRow(int teamId, int id)
        {
            DataTable dt;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("USERID", SqlType.INT, id);
                dbFactory.RunProc("SPCHAT_API_USER_GET", out dt);
            }
            return dt;
        }

        /// <summary>
        /// Maps each row by column name, so every column must be present. A DBNull in userid,
        /// isacceptchats or status makes Convert.ToInt32 throw, while DBNull text columns become
        /// empty strings.
        /// </summary>
        private static List<T> ToUsers<T>(DataTable dt) where T : AgentDetailedInfo, new()
        {
            // isacceptchats 1 gives true and any other number gives false. Status 2 gives "away".
            return dt.AsEnumerable().Select(r => new T
            {
                Id = Convert.ToInt32(r["userid"]),
                LoginId = r["loginid"].ToString(),
                FirstName = r["firstname"].ToString(),
                LastName = r["lastname"].ToString(),
                Email = r["email"].ToString(),
                BusinessKey = r["businesskey"].ToString(),
                LocationKey = r["locationkey"].ToString(),
                AcceptingChats = Convert.ToInt32(r["isacceptchats"]) == 1,
                Status = ((UserStatus)Convert.ToInt32(r["status"])).ToString()
            }).ToList();
        }
    }
}
