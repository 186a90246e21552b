/*
 * Authenticates calls to the API and manages their access tokens against the chat database.
 * CheckAuthorize requires an auth_code header, then passes the key and domain of the current
 * thread's identity to AuthenticateUser. AuthenticateUser looks up the key's team row and, when a
 * host name is given, rejects hosts matched by the group's stored IP list through
 * GetRestrictedAPIAccessIPS and HasIPRange. GenerateToken stores a new GUID token with a
 * configured expiry, and ValidateToken checks a stored token and then runs AuthenticateUser on the
 * key and domain saved with it. Failures are reported through the ref APIResponse and MessageProp
 * values, using messages looked up by code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;

using ELLERIX.SqlWrapper;
using WebPMS.Config;
using ELLERIXChat.SqlWrapper;
using System.Net;
using System.Net.Http.Headers;
using System.Data;
using System.Configuration;
using System.Web;
using ELLERIXChat.Classes;
using ELLERIXChat.Data;
using WebPMS.Classes;
using ELLERIXChat.Model;


namespace GarroNor
{
    public static class Authentication {
        private static string workspaceId = ConfigHandler.GetConfigValue("workspace");
        /// <summary>
        /// Every error message in this class is fetched with this language code, so callers always
        /// get the English text.
        /// </summary>
        private static int langCode = (int)eLanguage.ENG;

        /// <summary>
        /// Returns true only when the auth_code header is non-empty and AuthenticateUser accepts
        /// the identity's key and domain. The header value is only tested for presence; the
        /// credentials that are checked come from Thread.CurrentPrincipal. An empty API method is
        /// passed, so no method is named for the lookup.
        /// </summary>
        public static bool CheckAuthorize(ref APIResponse apiResp, ref MessageProp msgProp, string hostName)
        {
            try {
                DataTable dtTeamInfo = new DataTable();
                string sAccessToken = "";
                if (HttpContext.Current.Request.Headers["auth_code"] != null)
                {
                    sAccessToken = HttpContext.Current.Request.Headers["auth_code"].ToString();
                }

                if (string.IsNullOrEmpty(sAccessToken))
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_FORMAT", langCode);
                    APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    return false;
                }
                
                // The principal must already hold a BasicAuthenticationIdentity. If it does not,
                // the null dereference lands in the catch, which logs and returns false without
                // setting a failure on apiResp.
                var identity = Thread.CurrentPrincipal.Identity as BasicAuthenticationIdentity;
                if (!AuthenticateUser(identity.key, identity.domain, "", ref apiResp, ref dtTeamInfo, ref msgProp, hostName)) {
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                TextLog.Error("", LogTypes.garronor.ToString(), "Message::" + exp.Message + "::StackTrace::" + exp.StackTrace);
                return false;
            }
        }

        #region Authenticate user on Routing ID
        /// <summary>
        /// On success dtTeamInfo holds the key's team rows, and ValidateToken reads and extends its
        /// first row. apiResp and msgProp are replaced at entry, so values the caller passed in are
        /// discarded.
        /// </summary>
        public static bool AuthenticateUser(string authKey,string domain,string apimethod, ref APIResponse apiResp, ref DataTable dtTeamInfo, ref MessageProp msgProp, string hostName)
        {
            apiResp = new APIResponse();
            msgProp = new MessageProp();

            DataSet dsAPIResp = new DataSet();
            bool bResponse = false;
            try
            {
                using (var _factory = new DBFactory("DSN_CHAT"))
                {
                    _factory.AddInParam("AUTHKEY", SqlType.VarChar, authKey);
                    _factory.AddInParam("APIMETHOD", SqlType.VarChar, apimethod);
                    _factory.AddInParam("DOMAINNAME", SqlType.VarChar, domain);
                    // The stored procedure must return exactly one result table. Zero tables or
                    // more than one both take the TEAMINFO_NOTFOUND branch below.
                    _factory.RunProc("SPCHAT_API_GET_AUTHKEYINFO_V5", out dsAPIResp, 2);
                }

                if (dsAPIResp.Tables.Count == 1)
                {
                    DataTable dtAuthKeyInfo = dsAPIResp.Tables[0];
                    if (dtAuthKeyInfo == null || dtAuthKeyInfo.Rows.Count == 0)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TOKEN", langCode);
                        APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);

                        return false;
                    }

                    dtTeamInfo = dtAuthKeyInfo;

                    // The IP rule is applied only when a host name is supplied. The group id comes
                    // from the first team row, and only the first row of the restriction result is
                    // read.
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        DataTable dtIPS = GetRestrictedAPIAccessIPS(dtTeamInfo.Rows[0]["groupid"].ToString().GetInt());
                        if (dtIPS != null && dtIPS.Rows.Count > 0)
                        {
                            string restrictedIPS = dtIPS.Rows[0]["metavalue"].ToString();
                            if (string.IsNullOrEmpty(restrictedIPS))
                            {
                                TextLog.Info("", LogTypes.garronor.ToString(), "API IP Access Restriction ips null");
                            }
                            else
                            {
                                // A true result from HasIPRange rejects the caller. That covers a
                                // host matching a listed address or range, and also a list with no
                                // usable entries, since HasIPRange starts at true.
                                if (HasIPRange(restrictedIPS, hostName))
                                {
                                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_IP_RESTRICTION", langCode);
                                    APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                    return false;
                                }
                            }
                        }
                    }

                    bResponse = true;
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                    APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
            }
            catch (Exception exp)
            {
                TextLog.Error("", LogTypes.garronor.ToString(), "Message::" + exp.Message + "::StackTrace::" + exp.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                bResponse = false;
            }
            return bResponse;
        }
        #endregion

        /// <summary>
        /// Creates two fresh GUIDs, one for the token and one for the transaction id, and an expiry
        /// of now plus AuthTokenExpiry minutes. For example, a setting of 30 at 10:00 gives 10:30.
        /// A missing setting converts to 0, so the token expires at creation time.
        /// </summary>
        public static APIToken GenerateToken(string key, string hostName, string domain, out int remainingcount)
        {
            APIToken oToken = null;
            try
            {
                TextLog.Info("", LogTypes.garronor.ToString(), "hostname :" + hostName + " |domain: " + domain);
                oToken = new APIToken();
                oToken.Key = key;
                oToken.Date_Create = DateTime.Now;
                oToken.Date_Expire = DateTime.Now.AddMinutes(Convert.ToDouble(ConfigurationManager.AppSettings["AuthTokenExpiry"]));
                oToken.AuthToken = Guid.NewGuid().ToString();
                oToken.TransId = Guid.NewGuid().ToString();
                oToken.Status = true;

                oToken.HostName = hostName;
                using (var _factory = new DBFactory("DSN_CHAT"))
                {
                    _factory.AddInParam("teamauthkey", SqlType.VarChar, oToken.Key);
                    _factory.AddInParam("accesstoken", SqlType.VarChar, oToken.AuthToken);
                    _factory.AddInParam("date_create", SqlType.DateTime, oToken.Date_Create);
                    _factory.AddInParam("date_expire", SqlType.DateTime, oToken.Date_Expire);
                    _factory.AddInParam("hostname", SqlType.VarChar, oToken.HostName);
                    _factory.AddInParam("transid", SqlType.VarChar, oToken.TransId);
                    _factory.AddInParam("domainname", SqlType.VarChar, domain);
                    _factory.AddInOutParam("ERRORCODE", SqlType.Int, 10, 0);
                    _factory.AddInOutParam("REAMININGCOUNT", SqlType.Int, 10, 0);
                    _factory.RunProc("SPCHAT_API_CREATE_TOKEN_V2");

                    // A non-zero ERRORCODE from the procedure makes the method return null.
                    // remainingcount is still read, so the caller receives it even when no token
                    // was created.
                    if (Convert.ToInt16(_factory.GetOutValue("ERRORCODE")) != 0)
                    {
                        oToken = null;
                    }
                    remainingcount = _factory.GetOutValue("REAMININGCOUNT").ToString().GetInt();
                }
            }
            catch (Exception exp)
            {
                TextLog.Error("", LogTypes.garronor.ToString(), "Message::" + exp.Message + "::StackTrace::" + exp.StackTrace);
                // Database and conversion errors are logged and then rethrown, unlike the other
                // methods here, so callers must handle them. This rethrow is also why
                // remainingcount needs no value on that path.
                throw exp;
            }

            return oToken;
        }

        /// <summary>
        /// Returns 0 only when the procedure reports ErrorCode 0, a token row comes back, and
        /// AuthenticateUser accepts that row's stored key and domain. Any other non-zero code from
        /// the procedure is returned unchanged, and later failures set -1. An exception is logged
        /// and the current iResult is returned.
        /// </summary>
        public static int ValidateToken(string token, string hostName, string apimethod, out DataTable dtTeamInfo, ref APIResponse apiResp, ref MessageProp msgProp)
        {
            int iResult = -1;
            dtTeamInfo = new DataTable();
            try
            {
                DataTable dtTokenDetail = new DataTable();
                using (var _factory = new DBFactory("DSN_CHAT"))
                {
                    _factory.AddInParam("accesstoken", SqlType.VarChar, token);
                    _factory.AddInParam("currenttime", SqlType.DateTime, DateTime.Now);
                    // The procedure receives both the current time and a new expiry computed with
                    // the same setting GenerateToken uses.
                    _factory.AddInParam("date_expire", SqlType.DateTime, DateTime.Now.AddMinutes(Convert.ToDouble(ConfigurationManager.AppSettings["AuthTokenExpiry"])));
                    _factory.AddInParam("hostname", SqlType.VarChar, hostName);
                    _factory.AddOutParam("ErrorCode", SqlType.Int, 1);
                    _factory.RunProc("SPCHAT_API_VALIDATE_TOKEN_V3", out dtTokenDetail);

                    iResult = Convert.ToInt16(_factory.GetOutValue("ErrorCode"));

                    if (iResult == 0)
                    {
                        if (dtTokenDetail != null && dtTokenDetail.Rows.Count > 0)
                        {
                            
                            if (!AuthenticateUser(dtTokenDetail.Rows[0]["teamauthkey"].ToString(), dtTokenDetail.Rows[0]["domainname"].ToString(), apimethod, ref apiResp, ref dtTeamInfo, ref msgProp, hostName))
                            {
                                iResult = -1;
                            }
                            else
                            {
                                // Copies the token's remainingcount onto the first team row, so
                                // callers can read it together with the team data.
                                dtTeamInfo.Columns.Add("remainingcount");
                                dtTeamInfo.Rows[0]["remainingcount"] = dtTokenDetail.Rows[0]["remainingcount"];
                            }

                        }
                        else
                        {
                            iResult = -1;
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                TextLog.Error("", LogTypes.garronor.ToString(), "Message::" + exp.Message + "::StackTrace::" + exp.StackTrace);
            }
            return iResult;
        }

        public static DataTable GetRestrictedAPIAccessIPS(int iGroupID)
        {
            DataTable dt = new DataTable();
            try
            {
                using (var _factory = new DBFactory("DSN_CHAT"))
                {
                    // The int group id is sent as a VarChar parameter. On any error the empty
                    // table created above is returned, which AuthenticateUser treats as having no
                    // restriction.
                    _factory.AddInParam("GROUPID", SqlType.VarChar, iGroupID);
                    _factory.RunProc("SPCHAT_API_RESTRICTEDIPS_V1", out dt);
                }
            }
            catch (Exception exp)
            {
                TextLog.Error("", LogTypes.garronor.ToString(), "Message::" + exp.Message + "::StackTrace::" + exp.StackTrace);
            }
            return dt;
        }

        public static bool HasIPRange(string restrictedIPS, string sIP)
        {
            bool bIPExists = true;
            try
            {
                Dictionary<string, string> ips = new Dictionary<string, string>();

                // Empty pieces from ",," or a trailing comma are skipped. Range entries are keyed
                // by their trimmed start address. If two ranges share a start, only the first one
                // is kept.
                string[] iplist = restrictedIPS.Split(',');
                foreach (var item in iplist)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        if (item.IndexOf('-') > -1)
                        {
                            if (!ips.ContainsKey(item.Split('-').GetValue(0).ToString().Trim()))
                                ips.Add(item.Split('-').GetValue(0).ToString().Trim(), item.Split('-').GetValue(1).ToString().Trim());
                        }
                        else
                        {
                            // Single entries are stored untrimmed. The later equality test
                            // therefore compares sIP with the entry text exactly as the split
                            // produced it.
                            if (!ips.ContainsKey(item))
                                ips.Add(item, "");
                        }
                    }
                }

                // The result becomes false only once at least one entry was parsed. An empty or
                // comma-only list leaves the initial true.
                if (ips != null && ips.Count > 0)
                {
                    bIPExists = false;
                    foreach (var ip in ips)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(ip.Value))
                            {
                                // A parse failure on one entry is caught by the inner handler and
                                // logged with that entry, and the loop then moves on to the next
                                // entry. The check against sIP is done by VerifyIPRange.IsInRange.
                                IPAddress from = IPAddress.Parse(ip.Key), to = IPAddress.Parse(ip.Value), check = IPAddress.Parse(sIP);
                                VerifyIPRange verifyIPRange = new VerifyIPRange(from, to);
                                if (verifyIPRange.IsInRange(check))
                                {
                                    bIPExists = true;
                                    break;
                                }
                                verifyIPRange = null;
                            }
                            else
                            {
                                if (ip.Key.Equals(sIP))
                                {
                                    bIPExists = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            TextLog.Error("", LogTypes.garronor.ToString(), "HasIPRange::" + ip.Key + "-" + ip.Value + "|" + sIP + "::Message::" + exp.Message);
                        }
                    }
                }
                ips = null;
            }
            catch
            {
            }
            return bIPExists;
        }
    }
}
