/*
 * Static wrappers over two stored procedures on the DSN_WMS connection, one that assigns an agent
 * for a team in WebRTC chat and one that releases it. Each call opens a DBFactory in a using
 * block, binds parameters by name, runs the procedure and then raises a success trap. Any
 * exception is caught and reported through a failure trap instead of reaching the caller.
 */
using System;
using System.Web;
using System.Dynamic;
using System.Data.SqlClient;

using ELLERIXChat.Classes;
using ELLERIXChat.Model;
using System.Web.SessionState;

using ELLERIX.SqlWrapper;
using WebPMS.Classes;

namespace GarroNor
{
    public class SqlWebRTCActions
    {
        /// <summary>
        /// Results come back through the ref parameters, which stay as passed in when RunProc
        /// throws, because they are assigned only after it returns.
        /// </summary>
        public static void GetAvailableAgentDetails(int teamid, ref int? agentId, ref string loginId)
        {
            try
            {
                using (DBFactory db = new DBFactory("DSN_WMS"))
                {
                    db.AddInParam("TeamId", ELLERIX.SqlWrapper.SqlType.Int, teamid);
                    db.AddOutParam("UserId", ELLERIX.SqlWrapper.SqlType.Int, 4);
                    db.AddOutParam("LoginId", ELLERIX.SqlWrapper.SqlType.VarChar, 250);
                    db.RunProc("spChat_WebRTC_AssignAgent");
                    agentId = (int?)db.GetOutValue("UserId");
                    loginId = (string)db.GetOutValue("LoginId");
                }
                ChatGeneral.SendSuccessTrap(eTrapChat.SP_ERROR, "SqlWebRTCActions.GetAvailableAgentDetails()", "spChat_WebRTC_AssignAgent");
            }
            catch (Exception e)
            {
                ChatGeneral.SendFailureTrap(e, eTrapChat.SP_ERROR, "SqlWebRTCActions.GetAvailableAgentDetails()", "spChat_WebRTC_AssignAgent", "DSN_CHAT");
            }
        }

        /// <summary>
        /// Counterpart to the assignment call: it hands the team and login id to the reset
        /// procedure and returns nothing, and failures are only trapped.
        /// </summary>
        public static void ResetAgent(int teamid, string loginId)
        {
            try
            {
                using (DBFactory db = new DBFactory("DSN_WMS"))
                {
                    db.AddInParam("TeamId", ELLERIX.SqlWrapper.SqlType.Int, teamid);
                    db.AddInParam("LoginId", ELLERIX.SqlWrapper.SqlType.VarChar, loginId);
                    db.RunProc("SPCHAT_WEBRTC_RESETAGENT");
                }
                ChatGeneral.SendSuccessTrap(eTrapChat.SP_ERROR, "SqlWebRTCActions.GetAvailableAgentDetails()", "SPCHAT_WEBRTC_RESETAGENT");
            }
            catch (Exception e)
            {
                ChatGeneral.SendFailureTrap(e, eTrapChat.SP_ERROR, "SqlWebRTCActions.GetAvailableAgentDetails()", "SPCHAT_WEBRTC_RESETAGENT", "DSN_CHAT");
            }
        }
    }
}
