/*
 * Runs chat and profile stored procedures, one per method. Each call opens a DBFactory on
 * Constants.DSN_CHAT, DSN_WMS or DSN_CHAT_TRANS in a using block, adds parameters, runs the
 * procedure, and copies outputs or result tables into the return value or ref/out arguments. Most
 * methods send info SNMP traps on success. Every method catches all exceptions, records them in
 * traps, the text log or both, and returns a default instead of throwing. Profile insertion chains
 * APICheckSocialID and APICreateCase, each gated on "100"; rule creation feeds its new rule id to
 * AddIntegrationParamater; GetWidgetStyles calls GetWidgetTimezone first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ELLERIXChat;
using System.Data.SqlClient;
using ELLERIXChat.Classes;
using ELLERIXChat.Data;
using WebPMS.Config;
using ELLERIXChat.Model;
using WebPMS.Classes;
using ELLERIX.SqlWrapper;
using Newtonsoft.Json;
using GarroNor.Exceptions;

namespace GarroNor
{
    /// <summary>
    /// The class has no fields, so instances keep no state between calls. Each method builds and
    /// disposes its own DBFactory. Order matters only where one method's output feeds another, as
    /// in the profile-insert and rule-creation chains.
    /// </summary>
    class SqlChatApiActions
    {
        #region SqlChatApiActions

        /// <summary>
        /// Function to get customer info when customerid and usergroupid passed 
        /// </summary>
        /// <param name="formPostData"></param>
        /// <returns></returns>
        public DataTable GetCustomerInfo(Dictionary<string, string> formPostData)
        {
            // sSPName and sProcName feed both the success traps and the error log, so the log text
            // ties a failure to this procedure. The result table starts as an empty DataTable, so
            // a failure before RunProc assigns it gives the caller an empty table rather than
            // null.
            string sSPName = "SPCHAT_API_PROFILE_GET_CUSTID_V1";
            string sProcName = "SqlChatApiActions.GetCustomerInfo()";
            DataTable returnTable = new DataTable();
            string customerid = string.Empty, usergroupid = string.Empty;
            try
            {
                using(var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    // Only the three numeric ids go through GetInt before binding as INT; socialid
                    // and customerid are sent as the posted text.
                    dbFactory.AddInParam("GROUPID", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                    dbFactory.AddInParam("TEAMID", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, formPostData.GetValue("channelid").GetInt());
                    dbFactory.AddInParam("SOCIALID", SqlType.nVARCHAR, formPostData.GetValue("socialid"));
                    dbFactory.AddInParam("CUSTOMERID", SqlType.nvarchar, formPostData.GetValue("customerid"));
                    // The out overload of RunProc assigns the procedure's result table to
                    // returnTable. This happens inside the using block, before dbFactory is
                    // disposed.
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                // Two info traps follow a completed call: a generic LOGGER_OPERATION one with the
                // text "SUCCESS", and one whose message TrapList.GetMessageDB builds from the
                // method label, the procedure name and the outcome. The numeric trap id is the
                // value of each enum member's GetHashCode().
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                // A connectivity failure is recognised only by the text DB_CONNECTIVITY_FAILURE
                // appearing somewhere in the exception message. ToUpper makes the match
                // case-insensitive, so a message containing db_connectivity_failure also takes
                // this branch. That branch sends a fixed text in place of the exception message.
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                // Both branches then write the full exception, including its stack, to the DB
                // error log. The method then returns whatever returnTable holds at that point.
                TextLog.DBError("", "garronor", sProcName + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }


        /// <summary>
        /// Function to validate case ID against team
        /// </summary>
        /// <param name="formPostData"></param>
        /// <returns></returns>
        public string APICheckCaseID(Dictionary<string, string> formPostData)
        {
            // Returns OUTVAL from SPCHAT_CHECK_CASEID_V2 as text, with one remapping. A result of
            // "0" becomes "100", any other value passes through unchanged, and any exception
            // returns "-100". Examples: OUTVAL 0 returns "100", OUTVAL 3 returns "3".
            string sStatus = string.Empty;
            string sSPName = "SPCHAT_CHECK_CASEID_V2";
            string sProcName = "SqlChatApiActions.CheckCaseID()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                    dbFactory.AddInParam("CASEID", SqlType.nVARCHAR, formPostData.GetValue("caseid"));
                    // OUTVAL is declared as a 4-sized INT output. It is read through GetOutValue
                    // inside the using block, while dbFactory is still in scope.
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 4);
                    dbFactory.RunProc(sSPName);
                    sStatus = dbFactory.GetOutValue("OUTVAL").ToString();
                }

                // Only the exact string "0" is remapped. "100" is also the value that
                // APIInsertCustomerProfile and APINewInsertCustomerProfile accept as a pass from
                // their own check steps.
                if (sStatus == "0")
                    sStatus = "100";

                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                // The trap and log label reads CheckCaseID() while the public method is
                // APICheckCaseID, so search logs by that label.
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CHECK_CASEID.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                // The status is fixed to "-100" before the traps are sent, so every caught failure
                // returns that value whichever trap branch runs.
                sStatus = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CHECK_CASEID.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        /// <summary>
        /// Function to Get Custom fiels for creating customer(Email) 
        /// only for email channel
        /// </summary>
        /// <param name="formPostData"></param>
        /// <returns></returns>
        public DataTable APICheckGetCustomerInfo(Dictionary<string, string> formPostData)
        {
            // Looks up a profile by user group, account id and channel id only, with no team or
            // social id. The empty table created here is what callers receive when the call fails
            // before RunProc assigns a result.
            string sSPName = "SPCHAT_PROFILE_CHKGETCUST_V1";
            string sProcName = "SqlChatApiActions.CheckGetCustomerInfo()";
            DataTable returnTable = new DataTable();
            string accountid = string.Empty, usergroupid = string.Empty;
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                    dbFactory.AddInParam("ACCOUNTID", SqlType.nvarchar, formPostData.GetValue("accountid"));
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, formPostData.GetValue("channelid"));
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                // The success traps reuse the DB_INSERT_SUCCESS id, as the other lookups in this
                // class do. Only the GetMessageDB text, built from sProcName and sSPName, tells
                // this read apart.
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        /// <summary>
        /// Gets the all Field Values for Registered Customer.
        /// </summary>
        /// <param name="formPostData"></param>
        /// <returns>gets the customer details for the given socialid</returns>
        public DataTable CheckGetCustomerInfo(Dictionary<string, string> formPostData)
        {
            // Takes the same inputs as APICheckGetCustomerInfo plus the social id, sent under the
            // parameter name SOCILAID, and runs the V2 procedure. sProcName carries the same label
            // as APICheckGetCustomerInfo, so traps and logs from the two methods differ only in
            // the procedure name.
            string sSPName = "SPCHAT_API_PROFILE_CHKGETCUST_V2";
            string sProcName = "SqlChatApiActions.CheckGetCustomerInfo()";
            DataTable returnTable = new DataTable();
            string accountid = string.Empty, usergroupid = string.Empty;
            try
            {
                using (DBFactory dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                    dbFactory.AddInParam("ACCOUNTID", SqlType.nvarchar, formPostData.GetValue("accountid"));
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, formPostData.GetValue("channelid"));
                    dbFactory.AddInParam("SOCILAID", SqlType.nVARCHAR, formPostData.GetValue("socialid"));
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        /// <summary>
        /// Function to Insert Profile
        /// </summary>
        /// <param name="formPostData"></param>
        /// <param name="loginId"></param>
        /// <param name="status"></param>
        /// <param name="chatId"></param>
        /// <param name="convId"></param>
        /// <returns></returns>
        public string APIInsertCustomerProfile(Dictionary<string, string> formPostData, string loginId, int status, out string chatId, out string convId)
        {
            // Runs a three-step insert. APICheckSocialID must return "100", then APICreateCase
            // must return "100", and only then is the profile written through
            // SPCHAT_API_SET_PROFILE_V4 on DSN_WMS. The returned string is the status of the last
            // step that ran. Example: if the social check returns 5, the method returns "5",
            // APICreateCase never runs, and chatId stays "0".
            string sStatus = string.Empty;
            string sSPName = "SPCHAT_API_SET_PROFILE_V4";
            string sProcName = "SqlChatApiActions.InsertProfile()";
            // The out parameters get defaults first because C# requires them to be assigned on
            // every path. When the social-id check fails they stay "0" and empty.
            chatId = "0";
            convId = string.Empty;
            try
            {
                // APICheckSocialID catches its own exceptions and returns "-100". A database
                // failure there therefore fails this gate instead of reaching the catch below.
                sStatus = APICheckSocialID(formPostData);

                if (sStatus == "100")
                {
                    // chatId and convId are passed straight through as out arguments. Whatever
                    // APICreateCase leaves in them, including its own "0" and empty defaults, is
                    // what this method returns.
                    sStatus = APICreateCase(formPostData, loginId, status, out chatId, out convId);
                    if (sStatus == "100")
                    {
                        // Each step opens its own DBFactory, and the profile write uses DSN_WMS
                        // while both checks use DSN_CHAT. Nothing in this method undoes the case
                        // created by APICreateCase if the profile write then throws.
                        using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                        {
                            // insert actions   
                            int channel = formPostData.GetValue("channelid").GetInt();
                            string customername = formPostData.GetValue("customername");

                            // A null name falls back by channel: channels 1 and 5 get an empty
                            // string, any other channel gets "UNKNOWN". A name that is present,
                            // even an empty one, is kept as it is. Example: channelid "5" with a
                            // null name gives ""; channelid "2" gives "UNKNOWN".
                            customername = customername == null ? channel == 1 || channel == 5 ? string.Empty : "UNKNOWN" : customername;

                            dbFactory.AddInParam("groupid", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                            dbFactory.AddInParam("teamid", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                            dbFactory.AddInParam("channelid", SqlType.INT, channel);
                            dbFactory.AddInParam("socialid", SqlType.nVARCHAR, formPostData.GetValue("socialid"));
                            // The numeric argument in these AddInParam calls sets the parameter
                            // length: 250 for ids and names, 5000 for the picture, and 10, 50 and
                            // 300 for gender, locale and timezone.
                            dbFactory.AddInParam("accountid", SqlType.nvarchar, 250, formPostData.GetValue("accountid"));
                            dbFactory.AddInParam("customername", SqlType.nvarchar, 250, customername);
                            dbFactory.AddInParam("isnew", SqlType.BIT, 1);
                            dbFactory.AddInParam("reqtime", SqlType.DATETIME, CustomTime.Set());
                            dbFactory.AddInParam("profilepic", SqlType.nVARCHAR, 5000, formPostData.GetValue("profilepic"));
                            dbFactory.AddInParam("gender", SqlType.nVARCHAR, 10, formPostData.GetValue("gender"));
                            dbFactory.AddInParam("locale", SqlType.nVARCHAR, 50, formPostData.GetValue("locale"));
                            dbFactory.AddInParam("timezone", SqlType.nVARCHAR, 300, formPostData.GetValue("timezone"));
                            dbFactory.AddInParam("accountname", SqlType.nvarchar, 250, formPostData.GetValue("accountname"));
                            dbFactory.AddInParam("customerid", SqlType.nvarchar, 250, formPostData.GetValue("customerid"));
                            // customername_dup is the lowercased copy of the resolved name; for
                            // example "MIXED Case" is sent as "mixed case". The null case is
                            // resolved above, so ToLower always gets a string here.
                            dbFactory.AddInParam("customername_dup", SqlType.nvarchar, 250, customername.ToLower());
                            dbFactory.RunProc(sSPName);
                        }
                    }
                }
                // The success traps are sent even when a check step returned something other than
                // "100", because only exceptions reach the catch. The INSERT_CUSTOMER trap text
                // names SPCHAT_API_SET_PROFILE_V4 whether or not that procedure ran.
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.INSERT_CUSTOMER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                // This handler sees exceptions from form handling and the profile write in this
                // method. The two called methods convert their own failures to "-100" before
                // returning.
                sStatus = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.INSERT_CUSTOMER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        /// <summary>
        /// Function to validate social id against team
        /// </summary>
        /// <param name="formPostData"></param>
        /// <returns></returns>
        public string APICheckSocialID(Dictionary<string, string> formPostData)
        {
            // Sends every identity the form may carry (CUSTOMERID, FACEBOOKID, TWITTERID, EMAILID,
            // MOBILENO, WHATSAPPID, WECHATID, SKYPEID and SOCIALID) and returns OUTVAL as text.
            // The profile-insert methods treat "100" as permission to create a case; any exception
            // here returns "-100".
            string sStatus = string.Empty;
            string sSPName = "SPCHAT_API_PROFILE_CHECK_CUST_V3";
            string sProcName = "SqlChatApiActions.CheckSocialID()";
            try
            {
                using (DBFactory dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                    dbFactory.AddInParam("TEAMID", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                    dbFactory.AddInParam("CUSTOMERID", SqlType.nvarchar, 250, formPostData.GetValue("customerid"));

                    // Four ids are bound twice from the same form value: once with a 250 length
                    // and once under a ...NONENCRYPTED name without a length. The procedure
                    // receives identical text in each pair.
                    dbFactory.AddInParam("FACEBOOKID", SqlType.nvarchar, 250, formPostData.GetValue("facebookid"));
                    dbFactory.AddInParam("FACEBOOKIDNONENCRYPTED", SqlType.nvarchar, formPostData.GetValue("facebookid"));
                    dbFactory.AddInParam("TWITTERID", SqlType.nvarchar, 250, formPostData.GetValue("twitterid"));
                    dbFactory.AddInParam("TWITTERIDNONENCRYPTED", SqlType.nvarchar, formPostData.GetValue("twitterid"));
                    dbFactory.AddInParam("EMAILID", SqlType.nvarchar, 250, formPostData.GetValue("emailid"));
                    dbFactory.AddInParam("EMAILIDNONENCRYPTED", SqlType.nvarchar, formPostData.GetValue("emailid"));
                    dbFactory.AddInParam("MOBILENO", SqlType.nvarchar, 250, formPostData.GetValue("mobileno"));
                    dbFactory.AddInParam("MOBILENONONENCRYPTED", SqlType.nvarchar, formPostData.GetValue("mobileno"));
                    dbFactory.AddInParam("WHATSAPPID", SqlType.nvarchar, 250, formPostData.GetValue("whatsappid"));
                    dbFactory.AddInParam("WECHATID", SqlType.nvarchar, 250, formPostData.GetValue("wechatid"));
                    dbFactory.AddInParam("SKYPEID", SqlType.nvarchar, 250, formPostData.GetValue("skypeid"));


                    dbFactory.AddInParam("SOCIALID", SqlType.nVARCHAR, formPostData.GetValue("socialid"));
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 4);
                    dbFactory.RunProc(sSPName);
                    // OUTVAL is returned as its ToString text with no remapping, unlike
                    // APICheckCaseID, which rewrites "0".
                    sStatus = dbFactory.GetOutValue("OUTVAL").ToString();
                }

                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CHECK_SOCIALID.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                sStatus = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CHECK_SOCIALID.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        /// <summary>
        /// Function to Create Case
        /// </summary>
        /// <param name="formPostData"></param>
        /// <param name="loginId"></param>
        /// <param name="status"></param>
        /// <param name="chatId"></param>
        /// <param name="convId"></param>
        /// <returns></returns>
        public string APICreateCase(Dictionary<string, string> formPostData, string loginId, int status, out string chatId, out string convId)
        {
            // Creates the case and returns three results: OUTVAL as the status string, CHATID as
            // chatId and CONVID as convId. Most form strings are trimmed or lowercased before
            // binding, which calls a method on the value. A null value therefore throws
            // NullReferenceException, which the catch turns into "-100".
            string sStatus = string.Empty;
            string sSPName = "SPCHAT_API_CREATE_CASE_V11";
            string sProcName = "SqlChatApiActions.CreateCase()";
            chatId = "0";
            convId = "";

            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                    dbFactory.AddInParam("TEAMID", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, formPostData.GetValue("channelid").GetInt());
                    // caseid, socialid, customerid, filter, aliasfilter, aliaschatid and
                    // threadname are trimmed, so leading and trailing spaces never reach the
                    // procedure. For example, " C-1 " is sent as "C-1".
                    dbFactory.AddInParam("CASEID", SqlType.nVARCHAR, formPostData.GetValue("caseid").Trim());
                    // The MOBILENO parameter is filled from the form's accountid, lowercased; for
                    // example "User01" is sent as "user01".
                    dbFactory.AddInParam("MOBILENO", SqlType.nvarchar, 250, formPostData.GetValue("accountid").ToLower());
                    dbFactory.AddInParam("AGENTID", SqlType.nVARCHAR, loginId);
                    dbFactory.AddInParam("DATE_CREATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("SOCIALID", SqlType.nVARCHAR, formPostData.GetValue("socialid").Trim());
                    dbFactory.AddInParam("CUSTOMERID", SqlType.nvarchar, 250, formPostData.GetValue("customerid").Trim());
                    dbFactory.AddInParam("FILTER", SqlType.nvarchar, 2000, formPostData.GetValue("filter").Trim());
                    dbFactory.AddInParam("ALIASFILTER", SqlType.nvarchar, 2000, formPostData.GetValue("aliasfilter").Trim());
                    dbFactory.AddInParam("ALIASCHATID", SqlType.nVARCHAR, formPostData.GetValue("aliaschatid").Trim());
                    dbFactory.AddInParam("THREADNAME", SqlType.nVARCHAR, formPostData.GetValue("threadname").Trim());
                    dbFactory.AddInParam("EMPTYVALUENV250", SqlType.nvarchar, 250, string.Empty);
                    dbFactory.AddInParam("EMPTYVALUENV2000", SqlType.nvarchar, 2000, string.Empty);
                    // status is the caller's argument, passed on unchanged. Both profile-insert
                    // methods forward their own status argument here.
                    dbFactory.AddInParam("STATUS", SqlType.INT, status);
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 4);
                    // CHATID is declared as a BIGINT output and read back as text. An empty result
                    // becomes "0", so a completed call never returns an empty chatId.
                    dbFactory.AddOutParam("CHATID", SqlType.BIGINT, 100);
                    dbFactory.AddOutParam("CONVID", SqlType.nVARCHAR, 50);
                    dbFactory.RunProc(sSPName);
                    sStatus = dbFactory.GetOutValue("outval").ToString();
                    chatId = dbFactory.GetOutValue("chatid").ToString();
                    if (string.IsNullOrEmpty(chatId))
                        chatId = "0";
                    // convId is the text of the CONVID output, which is declared as an nVARCHAR of
                    // length 50.
                    convId = dbFactory.GetOutValue("convid").ToString();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CREATE_CASE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                // chatId and convId keep whatever they held when the exception struck: "0" and ""
                // if it came before the outputs were read.
                sStatus = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CREATE_CASE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        /// <summary>
        /// Function to Insert Upload data where value in client
        /// </summary>
        /// <param name="teamid"></param>
        /// <param name="chatid"></param>
        /// <param name="parmid"></param>
        /// <param name="uploadValue"></param>
        /// <param name="filename"></param>
        public void APIInsertUploadUserDetails(int teamid, string chatid, string parmid, string uploadValue, string filename)
        {
            // Stores one key/value pair against a chat. parmid becomes PARMKEY and uploadValue
            // becomes PARMVALUE, and the chatid string is handed to a BIGINT parameter as it is.
            // The method returns nothing, so callers cannot tell a failed insert from a completed
            // one; failures show only in traps and the DB error log.
            string sSPName = "SPCHAT_API_INSERT_UPLOADDATA_V2";
            string sProcName = "SqlChatApiActions.InsertUploadUserDetails()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatid);
                    dbFactory.AddInParam("PARMKEY", SqlType.nVARCHAR, parmid);
                    dbFactory.AddInParam("PARMVALUE", SqlType.nVARCHAR, uploadValue);
                    dbFactory.AddInParam("REQ_DATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.RunProc(sSPName);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.INSERT_UPLOADUSERDETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.INSERT_UPLOADUSERDETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + sSPName + "|Exception>>" + ex.ToString());
            }
        }
        /// <summary>
        /// Stores an incoming message. The SQL insert on DSN_CHAT_TRANS returns the new row id, and
        /// when the MONGO_ENABLE setting is "Y" the message is also written to a Mongo collection
        /// under that id. Returns true once the SQL step completes and false if it throws. An
        /// exception in the Mongo step is logged, but the result stays true because the flag is
        /// already set.
        /// </summary>
        public bool SendMessage(ChatMO momsg)
        {
            bool bRetVal = false;
            long outVal = 0;
            try
            {
                using (var dbTrans = new DBFactory(Constants.DSN_CHAT_TRANS))
                {
                    // Each momsg field maps onto one procedure parameter. SourceAddress is sent
                    // with a 250 length, Subject with 2000, and the text, JSON data and
                    // attachments as nTEXT.
                    dbTrans.AddInParam("SOURCE_ADDR", SqlType.nvarchar, 250, momsg.SourceAddress);
                    dbTrans.AddInParam("TEXT_MSG", SqlType.nTEXT, momsg.TextMessage);
                    dbTrans.AddInParam("WINTRANSACTIONID", SqlType.nVARCHAR, momsg.WinTransactionId);
                    dbTrans.AddInParam("DESTINATION_ADDR", SqlType.nVARCHAR, momsg.DestinationAddress);
                    // The service, network and TP table/sequence ids are sent as zero, status as 0
                    // and retry count as 1 for every message.
                    dbTrans.AddInParam("SERVICEID", SqlType.nVARCHAR, 0);
                    dbTrans.AddInParam("NETWORKID", SqlType.nVARCHAR, 0);
                    dbTrans.AddInParam("DATE_ARRIVAL", SqlType.DATETIME, momsg.DateArrival);
                    dbTrans.AddInParam("TPTABID", SqlType.nVARCHAR, 0);
                    dbTrans.AddInParam("TPSEQID", SqlType.nVARCHAR, 0);
                    dbTrans.AddInParam("DATE_CREATED", SqlType.DATETIME, momsg.DateCreated);
                    dbTrans.AddInParam("CHANNELID", SqlType.INT, momsg.ChannelId);
                    dbTrans.AddInParam("STATUS", SqlType.INT, 0);
                    dbTrans.AddInParam("RETRY_COUNT", SqlType.INT, 1);
                    dbTrans.AddInParam("SUBJECT", SqlType.nvarchar, 2000, momsg.Subject);
                    dbTrans.AddInParam("SERVICEKEY", SqlType.nVARCHAR, momsg.ServiceKey);
                    dbTrans.AddInParam("SOCIALID", SqlType.nVARCHAR, momsg.SocialId);
                    // Null or empty JsonData is normalised to "" here and again for the Mongo
                    // copy, so neither store receives a null JSON field.
                    dbTrans.AddInParam("JSONDATA", SqlType.nTEXT, !string.IsNullOrEmpty(momsg.JsonData) ? momsg.JsonData : "");
                    dbTrans.AddInParam("FILTER", SqlType.nvarchar, momsg.Filter);
                    dbTrans.AddInParam("ATTACHMENTS", SqlType.nTEXT, momsg.Attachments);
                    // ID is a BIGINT output; it is read as text and parsed with GetLong into
                    // outVal. That value becomes m_Id of the Mongo document, so both copies carry
                    // the same id.
                    dbTrans.AddOutParam("ID", SqlType.BIGINT, 4);

                    dbTrans.RunProc("SPCHAT_API_SENDMESSAGE_V4");

                    // outVal stays 0 if this line is never reached; in that case the exception
                    // skips the Mongo step as well.
                    outVal = dbTrans.GetOutValue("ID").ToString().GetLong();
                }


                bRetVal = true;
                // ToUpper makes the flag case-insensitive, so "y" and "Y" both enable the Mongo
                // copy. Any other value skips it.
                if (ConfigHandler.GetConfigValue("MONGO_ENABLE").ToUpper() == "Y")
                {
                    string MongoConnectionString = ConfigHandler.GetConfigValue("MONGO_SERVER");
                    string MongoDatabaseName = ConfigHandler.GetConfigValue("MONGO_DB");
                    // Every channel other than eChannel.EMAIL is stored as an MOMessage in the
                    // collection named by MONGO_MO_COLLECTION. Email is stored as an EmailMessage
                    // in the collection named by MONGO_EMAILMO_COLLECTION.
                    if (momsg.ChannelId != (int)eChannel.EMAIL)
                    {
                        string momessages = ConfigHandler.GetConfigValue("MONGO_MO_COLLECTION");

                        MOMessage mo = new MOMessage();
                        mo.attachments = momsg.Attachments;
                        mo.batchid = null;
                        mo.createdDate = Convert.ToDateTime(momsg.DateCreated);
                        mo.filter = momsg.Filter;
                        mo.jsonData = !string.IsNullOrEmpty(momsg.JsonData) ? momsg.JsonData : "";
                        mo.m_ArrivalDateTime = Convert.ToDateTime(momsg.DateArrival);
                        mo.m_ChannelId = momsg.ChannelId;
                        mo.m_Id = outVal;
                        mo.m_intTPServiceId = 0;
                        mo.m_strDestinationAddr = momsg.DestinationAddress;
                        mo.m_strSourceAddr = momsg.SourceAddress;
                        mo.m_strText = momsg.TextMessage;
                        mo.m_strWINTransactionID = momsg.WinTransactionId;
                        mo.m_TPNetworkID = 0;
                        // The Mongo retry counters start at zero, while the SQL row above was
                        // given RETRY_COUNT 1.
                        mo.retry_count = 0;
                        mo.retry_next = 0;
                        mo.serviceKey = momsg.ServiceKey;
                        mo.socialId = momsg.SocialId;
                        // Each Mongo insert opens and disposes its own MongoData, using the
                        // MONGO_SERVER and MONGO_DB settings read above.
                        using (var mongoFactory = new MongoData(MongoConnectionString, MongoDatabaseName))
                        {
                            mongoFactory.InsertObject<MOMessage>(mo, momessages);
                        }
                    }
                    else
                    {
                        string moemailmessages = ConfigHandler.GetConfigValue("MONGO_EMAILMO_COLLECTION");
                        EmailMessage email = new EmailMessage();
                        email.batchid = null;
                        email.createdDate = Convert.ToDateTime(momsg.DateCreated);
                        email.m_ArrivalDateTime = Convert.ToDateTime(momsg.DateArrival);
                        email.m_attchements = momsg.Attachments;
                        email.m_transid = momsg.WinTransactionId;
                        email.m_from = momsg.SourceAddress;
                        email.m_to = momsg.DestinationAddress;
                        email.m_subject = momsg.Subject;
                        // The chained assignment puts the same message text in the body, the HTML
                        // body and the stripped text of the email document.
                        email.m_body = email.m_bodyHtml = email.m_strippedtext = momsg.TextMessage;
                        email.m_Id = outVal;
                        email.retry_count = 0;
                        email.retry_next = 0;

                        using (var mongoFactory = new MongoData(MongoConnectionString, MongoDatabaseName))
                        {
                            mongoFactory.InsertObject<EmailMessage>(email, moemailmessages);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the text log records failures here; this method sends no SNMP trap, unlike
                // most methods in this class.
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }

            return bRetVal;
        }
        public DataTable GetChatInfo(string chatid, int Teamid, ref int iRes)
        {
            // Returns the chat data table and sets iRes from the RETVAL output, parsed with
            // GetInt. iRes is assigned only after RunProc returns, so on an exception the caller's
            // own iRes is left unchanged. No traps are sent; failures go only to the text log.
            DataTable dtChat = new DataTable();
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("CHATID", SqlType.nVARCHAR, chatid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, Teamid);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.AddInParam("MOBNO", SqlType.nvarchar, 250, Teamid);
                    dbFactory.AddInParam("FILTER", SqlType.nvarchar, 2000, Teamid);
                    dbFactory.RunProc("SPCHAT_API_GET_CHATDATA_V4", out dtChat);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().GetInt();
                }

            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return dtChat;
        }

        public DataTable UpdateChatStatus(string chatid, int teamid, int status, ref int iRes)
        {
            // The chatid argument is bound to the CONVID parameter, so callers pass a conversation
            // id here. RETVAL is an in-out parameter seeded with the caller's iRes and then
            // overwritten with the procedure's value. On failure iRes keeps what the caller
            // passed, and only the text log records the error.
            DataTable dtChat = new DataTable();

            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("CONVID", SqlType.nVARCHAR, chatid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("STATUS", SqlType.INT, status);
                    dbFactory.AddInParam("REQTIME", SqlType.DATETIME, CustomTime.Get());
                    dbFactory.AddInOutParam("RETVAL", SqlType.INT, 10, iRes);
                    dbFactory.RunProc("SPCHAT_API_UPDATE_CHAT_STATUS_V3", out dtChat);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().GetInt();
                }

            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return dtChat;
        }
        public string APICheckChannelId(int usergroupid, int teamid, string pageid, string channel, string account, string cname, ref int iRes, ref string acid)
        {
            // Results come back through the ref arguments. iRes gets RETVAL when it is numeric and
            // -1 otherwise, and acid gets ACCNTID as text. Example: RETVAL 7 gives iRes 7; an
            // empty or non-numeric RETVAL gives -1.
            string Status = string.Empty;
            string sSPName = "SPCHAT_API_CHECK_PROFILE_V4";
            string sProcName = "ChatUsers.SqlChatLogin.CheckChannelId()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, usergroupid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("PAGEID", SqlType.nVARCHAR, pageid);
                    dbFactory.AddInParam("CHANNEL", SqlType.nVARCHAR, channel);
                    dbFactory.AddInParam("ACCOUNT", SqlType.nVARCHAR, account);
                    dbFactory.AddInParam("CNAME", SqlType.nVARCHAR, cname);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.AddOutParam("ACCNTID", SqlType.nVARCHAR, 100);
                    dbFactory.RunProc(sSPName);
                    // GetOutValue is called twice, once for the IsNumeric test and once for
                    // Convert.ToInt32, so the conversion only runs on text that has passed the
                    // check.
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                    acid = dbFactory.GetOutValue("ACCNTID").ToString();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CHANNEL_FOUND.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CHANNEL_FOUND.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return Status;
        }

        public DataTable GetWebchatInfo(string appid)
        {
            // Unlike the lookups that start from new DataTable(), this one starts from null.
            // Callers must check for null when the call fails before RunProc assigns the table.
            DataTable returnTable = null;
            string sSPName = "SPCHAT_API_GET_WEBCHAT_INFO_V2";
            string sProcName = "SqlProfileActions.GetWebchatInfo()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, appid);
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataTable GetWebChatTeamList()
        {
            // Takes no parameters, so the procedure decides the full list. As with GetWebchatInfo,
            // the result is null if the call fails before the table is assigned.
            DataTable returnTable = null;
            string sSPName = "SPCHAT_API_WEBCHAT_TEAMLIST_V1";
            string sProcName = "SqlProfileActions.GetWebChatTeamList()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataTable APIGetUserGroupMetaData(int userGrpid)
        {
            // Reads metadata for one user group on DSN_WMS. Only the generic trap is sent on
            // success, and an empty table is returned on failure.
            DataTable dtUsergrp = new DataTable();
            string sSPName = "SPCHAT_GET_USERGRP_META_V1";
            string sProcName = "SqlProfileActions.GetUserGroupMetaData()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("USERGRPID", SqlType.INT, userGrpid);
                    dbFactory.RunProc(sSPName, out dtUsergrp);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return dtUsergrp;
        }

        public void ValidateIntegrationDetails(string key, string url, ref int iRes)
        {
            // Checks a key and domain. The one key argument fills both TEAMKEY and TEAMSECRETKEY.
            // The outcome is reported only through iRes: a numeric OUTVAL gives that number,
            // otherwise -1, and an exception leaves the caller's value in place.
            string sSPName = "SPCHAT_VALIDATEKEY_V4";
            string sProcName = "GarroNor.SqlChatApiActions.ValidateDetails()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMKEY", SqlType.nVARCHAR, key);
                    dbFactory.AddInParam("TEAMSECRETKEY", SqlType.nvarchar, key);
                    dbFactory.AddInParam("DOMAINNAME", SqlType.nVARCHAR, url);
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("OUTVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("OUTVAL").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.VALIDATE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.VALIDATE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
        }

        public void SaveIntegrationDetails(string teamKey, string integrationId, string name, string ellerixChatUrl, string teamsecret, string cemturl, string updatedby, ref int iRes, ref int iResTeamId)
        {

            // Writes integration details and returns two codes: iRes from RETVAL and iResTeamId
            // from RETVALTEAMID, each -1 when its output is not numeric. ellerixChatUrl is bound
            // to the IMICHATURL parameter, and both date parameters come from separate
            // CustomTime.Set() calls.
            string sSPName = "SPCHAT_API_IU_IINTGDTLS_V4";
            string sProcName = "GarroNor.SqlChatApiActions.SaveDetails()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("AUTHKEY", SqlType.nVARCHAR, teamKey);
                    dbFactory.AddInParam("INTEGRATIONID", SqlType.nvarchar, integrationId);
                    dbFactory.AddInParam("NAME", SqlType.nvarchar, name);
                    dbFactory.AddInParam("IMICHATURL", SqlType.nvarchar, ellerixChatUrl);
                    dbFactory.AddInParam("TEAMSECRET", SqlType.nvarchar, teamsecret);
                    dbFactory.AddInParam("CEMTURL", SqlType.nvarchar, cemturl);
                    dbFactory.AddInParam("DATECREATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("DATEUPDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("UPDATEDBY", SqlType.nVARCHAR, updatedby);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.AddOutParam("RETVALTEAMID", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                    iResTeamId = dbFactory.GetOutValue("RETVALTEAMID").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVALTEAMID").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.SAVE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.SAVE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
        }
        public void DeleteIntegrationDetails(string integnId, ref int iRes)
        {
            // Deletes integration details by id and stamps UPDATEDATE. iRes receives RETVAL, or -1
            // if it is not numeric, and keeps the caller's value if an exception occurs before
            // that assignment.
            string sSPName = "SPCHAT_API_IU_DELETEINTGDTLS_V3";
            string sProcName = "GarroNor.SqlChatApiActions.DeleteIntegrationDetails()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("INTEGRATIONID", SqlType.nvarchar, integnId);
                    dbFactory.AddInParam("UPDATEDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.DELETE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DELETE_INTEGRATION_DETAILS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }

        }
        public DataTable APIGetTeamDetails(string integrationId)
        {
            // Looks up team details by integration id on DSN_WMS. It returns an empty table on
            // failure and sends only the generic trap on success.
            DataTable dtUsergrp = new DataTable();
            string sSPName = "SPCHAT_API_GET_TEAMDTLS_V1";
            string sProcName = "SqlProfileActions.APIGetTeamDetails()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("INTEGRATIONID", SqlType.nVARCHAR, integrationId);
                    dbFactory.RunProc(sSPName, out dtUsergrp);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.DB_INSERT_SUCCESS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return dtUsergrp;
        }

        public void InsertAttachments(long historyid, string fileName, string contType, string path, decimal fileSize, int status)
        {
            // Records one attachment against a history id. When fileName is null or empty, a name
            // is derived from path: the text before the first '?' is kept, then everything up to
            // and including the last '/' is dropped. Example: "a/b/photo.png?v=2" becomes
            // "a/b/photo.png", then "photo.png". A path without '/' gives LastIndexOf -1, so
            // Remove(0, 0) keeps it whole.
            string sSPName = "SPCHAT_API_INS_HISTORY_FILES_V1";
            string sProcName = "MsgProcessor.SqlReq.InsertAttachments()";
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        fileName = path.Split('?')[0];
                        fileName = fileName.Remove(0, fileName.LastIndexOf("/") + 1);
                    }
                    catch
                    {
                        // A null path makes Split throw. This inner catch then uses a new GUID
                        // string, so the row still gets a non-empty file name and the outer
                        // handler is not reached.
                        fileName = Guid.NewGuid().ToString();
                    }
                }
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("HISTORYID", SqlType.BIGINT, historyid);
                    dbFactory.AddInParam("FILENAME", SqlType.nvarchar, fileName);
                    dbFactory.AddInParam("CONTENTTYPE", SqlType.nVARCHAR, contType);
                    dbFactory.AddInParam("PATH", SqlType.nvarchar, path);
                    dbFactory.AddInParam("FILESIZE", SqlType.BIGINT, fileSize);
                    dbFactory.AddInParam("STATUS", SqlType.INT, status);
                    dbFactory.RunProc(sSPName);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.INSERT_ATTACHMENTS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                // Here the log entry is written before the traps, under the "Database_" name, and
                // is prefixed with the method name rather than sProcName.
                TextLog.DBError("", "Database_", "InsertAttachments-> Error " + ex.ToString() + " Trace " + ex.StackTrace);
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.INSERT_ATTACHMENTS.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
            }
        }

        public void InsertAttachmentCount(decimal historyid, int attCount)
        {
            // Sets the attachment count on a history row. historyid is a decimal here but a long
            // in InsertAttachments; both are bound to a BIGINT parameter.
            string sSPName = "SPCHAT_API_UPD_ATTCHCNT_V1";
            string sProcName = "MsgProcessor.SqlReq.InsertAttachmentCount()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("HISTORYID", SqlType.BIGINT, historyid);
                    dbFactory.AddInParam("ATTACHCOUNT", SqlType.INT, attCount);
                    dbFactory.RunProc(sSPName);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.UPDATE_INSERTATTACHMENTCOUNT.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                TextLog.DBError("", "Database_", "InsertAttachmentCount-> Error " + ex.ToString() + " Trace " + ex.StackTrace);
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.UPDATE_INSERTATTACHMENTCOUNT.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
            }
        }
        public void APIInsertChatMetaData(string chatid, string parmid, string parmvalue)
        {
            // Stores one metadata name/value pair for a chat on DSN_CHAT, stamped with REQTIME.
            // chatid arrives as a string and is handed to the BIGINT parameter as it is.
            string sSPName = "SPCHAT_API_SETCHATMETADATA_V1";
            string sProcName = "SqlChatApiActions.APIInsertChatMetaData()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatid);
                    dbFactory.AddInParam("METANAME", SqlType.nVARCHAR, parmid);
                    dbFactory.AddInParam("METAVALUE", SqlType.nVARCHAR, parmvalue);
                    dbFactory.AddInParam("REQTIME", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.RunProc(sSPName);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.API_SETCHATMETADATA.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.API_SETCHATMETADATA.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + sSPName + "|Exception>>" + ex.ToString());
            }
        }
        public void AddIntegrationRules(int iTeamId, string name, int eventRuleType, int ruleTypeId, string condText, string userId, Dictionary<string, string> ParmsData, ref int iRes)
        {
            // Creates an event rule. If the procedure returns a positive EVENTRULEID, each
            // ParmsData entry is then added as a "POST" parameter through AddIntegrationParamater,
            // with "garronor" as the updater. iRes first holds RETVAL. While it still equals
            // SqlNoException.Return_NoException, each parameter's result replaces it, so the first
            // parameter result that differs stays in iRes.
            int EVENTRULEID = -1;
            string sSPName = "SPCHAT_API_RULES_ADD_V3";
            string sProcName = "GarroNor.SqlChatApiActions.AddIntegrationRules()";
            int iRetVal = -1;
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, iTeamId);
                    dbFactory.AddInParam("NAME", SqlType.nVARCHAR, name);
                    dbFactory.AddInParam("TYPE", SqlType.INT, eventRuleType);
                    dbFactory.AddInParam("RULETYPEID", SqlType.INT, ruleTypeId);
                    dbFactory.AddInParam("CONDTEXT", SqlType.nvarchar, condText);
                    dbFactory.AddInParam("REQDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("LASTUPDATEBY", SqlType.nVARCHAR, userId);
                    dbFactory.AddInParam("ISREADONLY", SqlType.BIT, false);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, iRes);
                    dbFactory.AddOutParam("EVENTRULEID", SqlType.INT, EVENTRULEID);
                    dbFactory.RunProc(sSPName);
                    // Both outputs use the same rule: the number when the text is numeric,
                    // otherwise -1. EVENTRULEID then decides whether parameters are added.
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                    EVENTRULEID = dbFactory.GetOutValue("EVENTRULEID").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("EVENTRULEID").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.ADD_INTEGRATION_RULE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
                // A rule id of zero or less, including the -1 fallback, skips parameter creation
                // entirely and leaves iRes at RETVAL.
                if (EVENTRULEID > 0)
                {
                    if (ParmsData != null)
                    {
                        foreach (var it in ParmsData)
                        {
                            // iRetVal is reset before each call; AddIntegrationParamater also sets
                            // it to -1 on entry before running its procedure.
                            iRetVal = -1;
                            AddIntegrationParamater(EVENTRULEID, "POST", it.Key, it.Value,
                               "garronor", ref iRetVal);
                            // Example: if RETVAL equals Return_NoException, the first parameter
                            // returns the same value and the second returns something else, then
                            // iRes takes the second result and keeps it through every later entry.
                            if (iRes == (int)SqlNoException.Return_NoException)
                            {
                                iRes = iRetVal;
                            }
                        }
                    }
                    else
                    {
                        // A positive rule id with a null ParmsData is only logged as info, and
                        // iRes keeps RETVAL.
                        TextLog.Info("", "ChatEngineEventRuleAction", "parm list is null:");
                    }
                }
            }
            catch (Exception ex)
            {
                // This handler sends a trap but writes no DB error log entry, unlike
                // AddIntegrationParamater.
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.ADD_INTEGRATION_RULE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
            }

        }

        /// <summary>
        /// Static, so it runs without an instance. It adds one parameter row with STATUS true. iRes
        /// is set to -1 on entry, so any failure before the output is read leaves -1 rather than
        /// the caller's value. Otherwise iRes becomes RETVAL, or -1 if that is not numeric.
        /// </summary>
        public static void AddIntegrationParamater(int eventruleid, string paramtype, string paramname, string paramvalue, string lastupdate, ref int iRes)
        {
            string sSPName = "SPCHAT_API_EVENTRULE_ADDPARAM_V2";
            string sProcName = "GarroNor.SqlChatApiActions.AddIntegrationParamater()";
            iRes = -1;
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("EVENTRULEID", SqlType.INT, eventruleid);
                    dbFactory.AddInParam("PARAMTYPE", SqlType.nVARCHAR, paramtype);
                    dbFactory.AddInParam("PARAMNAME", SqlType.nVARCHAR, paramname);
                    dbFactory.AddInParam("PARAMVALUE", SqlType.nvarchar, paramvalue);
                    dbFactory.AddInParam("STATUS", SqlType.BIT, true);
                    dbFactory.AddInParam("REQDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("LASTUPDATE", SqlType.nVARCHAR, lastupdate);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, iRes);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.ADD_INTEGRATION_PARAMATER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.ADD_INTEGRATION_PARAMATER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "Database", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
        }


        public DataSet GetWidgetStyles(string appid)
        {
            // Fetches widget styles using the widget's local time. GetWidgetTimezone supplies the
            // timezone, CustomTime.GetUserDateTime converts the current time into it, and both the
            // day of week and that time are sent. DayOfWeek is cast to int, giving 0 for Sunday
            // through 6 for Saturday. Returns an empty DataSet if a step fails before the result
            // is assigned.
            DataSet returnTable = new DataSet();
            string sSPName = "SPCHAT_API_GET_WEBCHAT_STYLES_V7";
            string sProcName = "SqlProfileActions.GetWidgetStyles()";
            try
            {
                // GetWidgetTimezone catches its own exceptions and, if it fails before reading the
                // output, returns an empty string. That string is then passed on to
                // GetUserDateTime.
                string timezone = GetWidgetTimezone(appid);
                DateTime date = CustomTime.GetUserDateTime(timezone, CustomTime.Get());

                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, appid);
                    dbFactory.AddInParam("DAY", SqlType.INT, (int)date.DayOfWeek);
                    dbFactory.AddInParam("USERTIME", SqlType.DATETIME, date);
                    dbFactory.RunProc(sSPName, out returnTable, 2);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETWIDGETSTYLES.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETWIDGETSTYLES.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataTable GetConversion(int groupId, int teamId)
        {
            // Lists active chats for a group and team. The result is null if the call fails before
            // RunProc assigns it.
            DataTable returnTable = null;
            string sSPName = "SPCHAT_API_GET_ACTIVECHATS_V2";
            string sProcName = "SqlProfileActions.GetConversion()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, groupId);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETCONVERSION.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETCONVERSION.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataSet GetChatHistoryList(string convid, int teamid, int groupid, ref int iRes)
        {
            // Overload keyed on a conversation id. It returns the DataSet from
            // SPCHAT_API_HISTORY_LIST_V5 and sets iRes from RETVAL, or -1 if that is not numeric.
            // The other overload starts with an int channel instead of a string, so a call
            // resolves by the type of its first argument.
            DataSet returnTable = new DataSet();
            string sSPName = "SPCHAT_API_HISTORY_LIST_V5";
            string sProcName = "SqlChatApiActions.GetChatHistoryList()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, groupid);
                    dbFactory.AddInParam("CONVID", SqlType.nVARCHAR, convid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("EMPTYVALNV250", SqlType.nvarchar, 250, string.Empty);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName, out returnTable, 2);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETCHATHISTORYLIST.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETCHATHISTORYLIST.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataSet GetChatHistoryList(int channel, string userid, int teamid, int groupid, ref int iRes)
        {
            // Overload keyed on channel and user id instead of conversation. It shares sProcName
            // and the GETCHATHISTORYLIST trap id with the convid overload, so logs tell them apart
            // only by procedure name. iRes follows the same numeric-or--1 rule.
            DataSet returnTable = new DataSet();
            string sSPName = "SPCHAT_APIUSER_HISTORY_LIST_V4";
            string sProcName = "SqlChatApiActions.GetChatHistoryList()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, groupid);
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, channel);
                    dbFactory.AddInParam("USERID", SqlType.nvarchar, 250, userid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("EMPTYVALNV250", SqlType.nvarchar, 250, string.Empty);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName, out returnTable, 2);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETCHATHISTORYLIST.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETCHATHISTORYLIST.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public DataTable APIGetUserGroupTimezone(int iTeamId)
        {
            // The only input is a team id, bound as TEAMID. On failure an empty table is returned,
            // and the trap is sent under the UPDATE_BOT_SESSION id.
            DataTable dtUsergrp = new DataTable();
            string sSPName = "SPCHAT_API_GET_CLIENTTIMEZONE_V1";
            string sProcName = "SqlChatApiActions.APIGetUserGroupTimezone()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, iTeamId);
                    dbFactory.RunProc(sSPName, out dtUsergrp);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.UPDATE_BOT_SESSION.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return dtUsergrp;
        }

        public bool APICheckAssigneeExists(int iGroupID, string assignee, ref string loginid, ref string userId)
        {

            // Returns true only when OUTVAL is exactly "1"; any other value, or an exception,
            // returns false. loginid and userId are filled from the outputs after the call and
            // keep the caller's values if an exception comes first. The assignee text is sent as
            // both ASSIGNEE and ASSIGNEENONENCRYPTED.
            string Status = string.Empty;
            bool bRetVal = false;
            string sSPName = "SPCHAT_API_CHECKASSIGNEE_V2";

            string sProcName = "SqlChatApiActions.APICheckAssigneeExistsRNot()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, iGroupID);
                    dbFactory.AddInParam("ASSIGNEE", SqlType.nVARCHAR, assignee);
                    dbFactory.AddInParam("ASSIGNEENONENCRYPTED", SqlType.nVARCHAR, assignee);
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 4);
                    dbFactory.AddOutParam("LOGINID", SqlType.nVARCHAR, 200);
                    dbFactory.AddOutParam("USERID", SqlType.nVARCHAR, 200);
                    dbFactory.RunProc(sSPName);
                    Status = dbFactory.GetOutValue("OUTVAL").ToString();
                    loginid = dbFactory.GetOutValue("LOGINID").ToString();
                    userId = dbFactory.GetOutValue("USERID").ToString();
                }
                if (Status == "1")
                    bRetVal = true;
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.APICHECKASSIGNEEEXISTSRNOT.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                Status = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.APICHECKASSIGNEEEXISTSRNOT.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return bRetVal;
        }

        public int CheckAssigneeRole(int iGroupID, int teamid, string loginid, ref string isacceptchats)
        {

            // RETVAL is an nVARCHAR output read twice: as raw text into isacceptchats, and through
            // GetInt as the return value. Example: "1" gives isacceptchats "1" and a result of 1.
            // An exception returns -100 and leaves isacceptchats unchanged.
            int sStatus = 0;
            string sSPName = "SPCHAT_CHECK_ASSIGNEEROLE_V1";
            string sProcName = "SqlChatApiActions.CheckAssigneeRole()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, iGroupID);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("LOGINID", SqlType.nVARCHAR, loginid);
                    dbFactory.AddOutParam("RETVAL", SqlType.nVARCHAR, 200);
                    dbFactory.RunProc(sSPName);
                    isacceptchats = dbFactory.GetOutValue("RETVAL").ToString();
                    sStatus = dbFactory.GetOutValue("RETVAL").ToString().GetInt();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CHECKASSIGNEEROLE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                sStatus = -100;
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CHECKASSIGNEEROLE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        internal string GetWidgetTimezone(string apppId)
        {
            // Used by GetWidgetStyles. RETVAL is an in-out nVARCHAR of length 200, seeded with the
            // empty timezone, and its text becomes the result. An exception before it is read
            // returns an empty string. The traps reuse the GETWIDGETSTYLES id, so they appear
            // alongside the styles call.
            string timezone = string.Empty;
            string sSPName = "SPCHAT_API_GETWEBCHAT_TIMEZONE_V1";
            string sProcName = "SqlProfileActions.GetWidgetTimezone()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, apppId);
                    dbFactory.AddInOutParam("RETVAL", SqlType.nVARCHAR, 200, timezone);
                    dbFactory.RunProc(sSPName);
                    timezone = dbFactory.GetOutValue("RETVAL").ToString();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETWIDGETSTYLES.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETWIDGETSTYLES.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return timezone;
        }

        public static DataTable GetWCInfo(string teamAppID, string appID, string browserfingerPrint, string threadID)
        {
            // Static lookup. browserfingerPrint fills both BROWSERFINGERPRINT and EMAIL, so the
            // procedure gets the same text for each. The thread id is sent with a 2000 length. It
            // returns an empty table on failure and reports under the UPDATE_BOT_SESSION trap id.
            DataTable returnTable = new DataTable();
            string sSPName = "SPCHAT_API_GET_WCINFO_V3";
            string sProcName = "SqlChatApiActions.GetWCInfo()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMAPPID", SqlType.nVARCHAR, teamAppID);
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, appID);
                    dbFactory.AddInParam("BROWSERFINGERPRINT", SqlType.nvarchar, browserfingerPrint);
                    dbFactory.AddInParam("EMAIL", SqlType.nvarchar, 250, browserfingerPrint);
                    dbFactory.AddInParam("THREADID", SqlType.nvarchar, 2000, threadID);
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.UPDATE_BOT_SESSION.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        public void AddIntegrationRulesCE(int iTeamId, string name, int eventRuleType, int ruleTypeId, string condText, string userId, string CEjsonparams, ref int iRes)
        {
            // Creates a rule like AddIntegrationRules, with the same procedure and sProcName, but
            // the parameters arrive as one JSON string stored under the single name REQUESTBODY.
            // Once the rule id is positive and the string is non-empty, iRes is replaced by that
            // parameter's result unconditionally. An empty string leaves iRes at RETVAL.
            int EVENTRULEID = -1;
            string sSPName = "SPCHAT_API_RULES_ADD_V3";
            string sProcName = "GarroNor.SqlChatApiActions.AddIntegrationRules()";
            int iRetVal = -1;
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, iTeamId);
                    dbFactory.AddInParam("NAME", SqlType.nVARCHAR, name);
                    dbFactory.AddInParam("TYPE", SqlType.INT, eventRuleType);
                    dbFactory.AddInParam("RULETYPEID", SqlType.INT, ruleTypeId);
                    dbFactory.AddInParam("CONDTEXT", SqlType.nvarchar, condText);
                    dbFactory.AddInParam("REQDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("LASTUPDATEBY", SqlType.nVARCHAR, userId);
                    dbFactory.AddInParam("ISREADONLY", SqlType.BIT, false);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, iRes);
                    dbFactory.AddOutParam("EVENTRULEID", SqlType.INT, EVENTRULEID);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                    EVENTRULEID = dbFactory.GetOutValue("EVENTRULEID").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("EVENTRULEID").ToString()) : -1;
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.ADD_INTEGRATION_RULE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
                // A rule id of zero or less, including the -1 fallback when EVENTRULEID is not
                // numeric, skips the REQUESTBODY parameter and keeps RETVAL in iRes.
                if (EVENTRULEID > 0)
                {
                    if (!string.IsNullOrEmpty(CEjsonparams))
                    {
                        AddIntegrationParamater(EVENTRULEID, "POST", "REQUESTBODY", CEjsonparams, "garronor", ref iRetVal);
                        iRes = iRetVal;
                    }
                    else
                    {
                        TextLog.Info("", "ChatEngineEventRuleAction", "parm list is null:");
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.ADD_INTEGRATION_RULE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
            }

        }

        /// <summary>
        /// saving mt mo data
        /// </summary>
        /// <param name="mtparam"></param>
        /// <param name="ci"></param>
        /// <param name="strPushTo"></param>
        /// <param name="teamId"></param>
        /// <param name="istmpledited"></param>
        /// <param name="status"></param>
        public void SaveMTMO_API(ref ELLERIXChat.Classes.ConvHistory mtparam, ELLERIXChat.Classes.ConvInfo ci, string strPushTo, int teamId, bool istmpledited, int status)
        {
            // Saves one message row and writes results back into mtparam. hasspam becomes "1" or
            // "0" from the spam output, and historyid and motid are copied, trimmed, from the
            // first result row when there is one. ci supplies convid, mob and agent, each trimmed,
            // and chatid parsed with GetLong; a null string among these throws and is caught
            // below.
            string sSPName = "SPCHAT_MT_MO_API_INSERT_V6";
            string sProcName = "SqlChatConsole.SaveMTMO_API()";
            try
            {
                DataTable outTable = new DataTable();
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("teamid", SqlType.INT, teamId);
                    dbFactory.AddInParam("convid", SqlType.nVARCHAR, ci.convid.Trim());
                    dbFactory.AddInParam("chatid", SqlType.BIGINT, ci.chatid.GetLong());
                    dbFactory.AddInParam("mobileno", SqlType.nvarchar, 250, ci.mob.Trim());
                    dbFactory.AddInParam("agentid", SqlType.nVARCHAR, ci.agent.Trim());

                    dbFactory.AddInParam("msg", SqlType.nTEXT, mtparam.msg.Trim());
                    dbFactory.AddInParam("chattmplid", SqlType.INT, mtparam.tmplid);
                    dbFactory.AddInParam("mttid", SqlType.nVARCHAR, mtparam.mttid);
                    dbFactory.AddInParam("istmplmodified", SqlType.BIT, istmpledited);
                    dbFactory.AddInParam("datetrans", SqlType.DATETIME, mtparam.datetrans);
                    dbFactory.AddInParam("reqtime", SqlType.DATETIME, CustomTime.Get());
                    // The IP lookup is best effort: any exception reading WmsContext.Instance.IP
                    // is swallowed and an empty string is sent, so a missing context does not stop
                    // the save.
                    string ip = "";
                    try
                    {
                        ip = WmsContext.Instance.IP;
                    }
                    catch { }
                    dbFactory.AddInParam("ip", SqlType.nVARCHAR, ip);
                    dbFactory.AddInParam("pushto", SqlType.nVARCHAR, strPushTo);
                    dbFactory.AddInParam("msgtype", SqlType.nVARCHAR, mtparam.msgtype);
                    dbFactory.AddInParam("status", SqlType.INT, status);

                    dbFactory.AddOutParam("spam", SqlType.INT, 4);

                    dbFactory.RunProc(sSPName, out outTable);

                    // GetBoolean reads the spam output text. True becomes "1" and anything else
                    // "0", and the value is stored as text on mtparam.
                    mtparam.hasspam = dbFactory.GetOutValue("spam").ToString().GetBoolean() ? "1" : "0";
                };

                // With a null table or no rows, historyid and motid keep whatever mtparam held on
                // entry.
                if (outTable != null && outTable.Rows.Count > 0)
                {
                    mtparam.historyid = outTable.Rows[0]["historyid"].ToString().Trim();
                    mtparam.motid = outTable.Rows[0]["motid"].ToString().Trim();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.MTMO_PARAM_SAVE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.MTMO_PARAM_SAVE.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "Database", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
        }
        #region GarroNor_V2
        /// <summary>
        /// Runs the same three-step flow as APIInsertCustomerProfile (social-id check, case
        /// creation, profile write, each gated on "100") but writes through
        /// SPCHAT_API_NEW_SET_PROFILE_V1. The differences: the customer name is trimmed, socialid
        /// has a 100 length, and accountname is filled from the resolved customer name instead of
        /// the form's accountname.
        /// </summary>
        public string APINewInsertCustomerProfile(Dictionary<string, string> formPostData, string loginId, int status, out string chatId, out string convId)
        {
            string sStatus = string.Empty;
            string sSPName = "SPCHAT_API_NEW_SET_PROFILE_V1";
            string sProcName = "SqlChatApiActions.InsertProfile()";
            chatId = "0";
            convId = string.Empty;
            try
            {
                sStatus = APICheckSocialID(formPostData);

                if (sStatus == "100")
                {
                    sStatus = APICreateCase(formPostData, loginId, status, out chatId, out convId);
                    if (sStatus == "100")
                    {
                        using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                        {

                            // insert actions   
                            int channel = formPostData.GetValue("channelid").GetInt();
                            string customername = formPostData.GetValue("customername");

                            // A present name is trimmed, and a null one falls back by channel.
                            // Examples: "  Store A  " becomes "Store A", with "store a" as
                            // customername_dup. A null name becomes "" on channel 1 or 5 and
                            // "UNKNOWN" on channel 3.
                            customername = customername != null ? customername.Trim() : channel == 1 || channel == 5 ? string.Empty : "UNKNOWN";

                            dbFactory.AddInParam("groupid", SqlType.INT, formPostData.GetValue("usergroupid").GetInt());
                            dbFactory.AddInParam("teamid", SqlType.INT, formPostData.GetValue("teamid").GetInt());
                            dbFactory.AddInParam("channelid", SqlType.INT, channel);
                            dbFactory.AddInParam("socialid", SqlType.nVARCHAR, 100, formPostData.GetValue("socialid"));
                            dbFactory.AddInParam("accountid", SqlType.nvarchar, 250, formPostData.GetValue("accountid"));
                            dbFactory.AddInParam("customername", SqlType.nvarchar, 250, customername);
                            dbFactory.AddInParam("isnew", SqlType.BIT, 1);
                            dbFactory.AddInParam("reqtime", SqlType.DATETIME, CustomTime.Set());
                            dbFactory.AddInParam("profilepic", SqlType.nVARCHAR, 5000, formPostData.GetValue("profilepic"));
                            dbFactory.AddInParam("gender", SqlType.nVARCHAR, 10, formPostData.GetValue("gender"));
                            dbFactory.AddInParam("locale", SqlType.nVARCHAR, 50, formPostData.GetValue("locale"));
                            dbFactory.AddInParam("timezone", SqlType.nVARCHAR, 300, formPostData.GetValue("timezone"));
                            dbFactory.AddInParam("accountname", SqlType.nvarchar, 250, customername);
                            dbFactory.AddInParam("customerid", SqlType.nvarchar, 250, formPostData.GetValue("customerid"));
                            dbFactory.AddInParam("customername_dup", SqlType.nvarchar, 250, customername.ToLower());
                            dbFactory.RunProc(sSPName);
                        }
                    }
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.INSERT_CUSTOMER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                sStatus = "-100";
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_CHAT");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.INSERT_CUSTOMER.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return sStatus;
        }

        public string APINewCheckChannelId(int usergroupid, int teamid, string pageid, string channel, string account, string cname, ref int iRes, ref string acid)
        {
            // Same contract as APICheckChannelId, run against SPCHAT_API_NEW_CHECK_PROFILE_V1.
            // iRes gets RETVAL or -1, and acid gets ACCNTID. sProcName is shared with that method,
            // so logs differ only in procedure name.
            string Status = string.Empty;
            string sSPName = "SPCHAT_API_NEW_CHECK_PROFILE_V1";
            string sProcName = "ChatUsers.SqlChatLogin.CheckChannelId()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, usergroupid);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamid);
                    dbFactory.AddInParam("PAGEID", SqlType.nVARCHAR, pageid);
                    dbFactory.AddInParam("CHANNEL", SqlType.nVARCHAR, channel);
                    dbFactory.AddInParam("ACCOUNT", SqlType.nVARCHAR, account);
                    dbFactory.AddInParam("CNAME", SqlType.nVARCHAR, cname);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.AddOutParam("ACCNTID", SqlType.nVARCHAR, 100);
                    dbFactory.RunProc(sSPName);
                    iRes = dbFactory.GetOutValue("RETVAL").ToString().IsNumeric() ? Convert.ToInt32(dbFactory.GetOutValue("RETVAL").ToString()) : -1;
                    acid = dbFactory.GetOutValue("ACCNTID").ToString();
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.CHANNEL_FOUND.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.CHANNEL_FOUND.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return Status;
        }
        #endregion

        /// <summary>
        /// Function to call sp SPCHAT_CHATTRANSCRIPT_V2
        /// </summary>
        /// <param name="teamAppId"></param>
        /// <param name="email"></param>
        /// <param name="transcriptemail"></param>
        /// <param name="threadID"></param>
        /// <param name="aliasfilter"></param>
        /// <param name="iRes"></param>
        /// <returns></returns>
        public DataTable ChatTranscript(string teamAppId, string email, string transcriptemail, string threadID, string aliasfilter, ref int iRes)
        {
            // Builds the notice text up front: "TRANSCRIPT|" followed by a sentence naming the
            // transcript address. For an address X, MSG is "TRANSCRIPT|Chat transcript will be
            // sent to X once the chat is closed." The table and iRes (OUTVAL through GetInt) come
            // from the procedure. No traps are sent; a failure writes only the DB error log and
            // leaves iRes as the caller passed it.
            DataTable dtChat = new DataTable();
            string sSPName = "SPCHAT_CHATTRANSCRIPT_V2";
            string sProcName = "SqlChatApiActions.ChatTranscript()";
            string transcriptMsg = "TRANSCRIPT|Chat transcript will be sent to " + transcriptemail + " once the chat is closed.";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMAPPID", SqlType.nVARCHAR, teamAppId);
                    // email is bound as EMAILID with a 250 length, and transcriptemail as the
                    // nTEXT EMAIL parameter. aliasfilter is also sent as nTEXT.
                    dbFactory.AddInParam("EMAILID", SqlType.nvarchar, 250, email);
                    dbFactory.AddInParam("EMAIL", SqlType.nTEXT, transcriptemail);
                    dbFactory.AddInParam("THREADID", SqlType.nvarchar, 2000, threadID);
                    dbFactory.AddInParam("ALIASFILTER", SqlType.nTEXT, aliasfilter);
                    dbFactory.AddInParam("REQDATE", SqlType.DATETIME, CustomTime.Set());
                    dbFactory.AddInParam("MSG", SqlType.nTEXT, transcriptMsg);
                    dbFactory.AddOutParam("OUTVAL", SqlType.INT, 10);
                    dbFactory.RunProc(sSPName, out dtChat);
                    iRes = dbFactory.GetOutValue("OUTVAL").ToString().GetInt();
                }
            }
            catch (Exception ex)
            {
                TextLog.DBError("", "garronor", sProcName + "::" + sSPName + "|Exception>>" + ex.ToString());
            }
            return dtChat;
        }

        /// <summary>
        /// function to call sp spchat_get_wc_previoushist_v2
        /// </summary>
        /// <param name="teamAppId"></param>
        /// <param name="appId"></param>
        /// <param name="email"></param>
        /// <param name="browserID"></param>
        /// <param name="thread"></param>
        /// <returns></returns>
        public DataSet GetWCPreviousHistory(string teamAppId, string appId, string email, string browserID, string thread)
        {
            // The DataSet stays null if the call fails before RunProc assigns it. browserID is
            // sent as ALIASFILTER, and a fixed empty string with a 2000 length fills
            // EMPTYNVAR2000.
            DataSet returnTable = null;
            string sSPName = "SPCHAT_GET_WC_PREVIOUSHIST_V2";
            string sProcName = "SqlProfileActions.GetWCPreviousHistory()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMAPPID", SqlType.nVARCHAR, teamAppId);
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, appId);
                    dbFactory.AddInParam("EMAIL", SqlType.nvarchar, 250, email);
                    dbFactory.AddInParam("ALIASFILTER", SqlType.nvarchar, browserID);
                    dbFactory.AddInParam("THREADID", SqlType.nvarchar, 2000, thread);
                    dbFactory.AddInParam("EMPTYNVAR2000", SqlType.nvarchar, 2000, string.Empty);
                    dbFactory.RunProc(sSPName, out returnTable, 2);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETWCPREVIOUSHISTORY.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETWCPREVIOUSHISTORY.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }

        /// <summary>
        /// sp spchat_api_get_assetmedian_v1
        /// </summary>
        /// <param name="connServiceKey"></param>
        /// <returns></returns>
        public DataTable GetAssetMedian(string connServiceKey)
        {
            // Looks up rows by service key. No SNMP traps are sent on either path; failures reach
            // only the DB error log, and the empty table is returned.
            DataTable dtAssetMedian = new DataTable();
            string sSPName = "SPCHAT_API_GET_ASSETMEDIAN_V1";
            string sProcName = "SqlChatApiActions.GetAssetMedian()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("SERVICEKEY", SqlType.nVARCHAR, connServiceKey);
                    dbFactory.RunProc(sSPName, out dtAssetMedian);
                }

            }
            catch (Exception ex)
            {
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return dtAssetMedian;
        }


        public DataTable GetWebchatChatThreads(string teamAppId, string appId, string email, string browserID, string thread)
        {
            // Takes the same inputs as GetWCPreviousHistory, without the empty placeholder, and
            // returns a single DataTable that is null on an early failure. Traps are sent under
            // the GETWCPREVIOUSHISTORY id, so they appear with the history call.
            DataTable returnTable = null;
            string sSPName = "SPCHAT_GET_WC_GETCHATTHREAD_V1";
            string sProcName = "SqlProfileActions.GetChatThreads()";
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("TEAMAPPID", SqlType.nVARCHAR, teamAppId);
                    dbFactory.AddInParam("APPID", SqlType.nVARCHAR, appId);
                    dbFactory.AddInParam("EMAIL", SqlType.nvarchar, 250, email);
                    dbFactory.AddInParam("ALIASFILTER", SqlType.nvarchar, browserID);
                    dbFactory.AddInParam("THREADID", SqlType.nvarchar, 2000, thread);
                    dbFactory.RunProc(sSPName, out returnTable);
                }
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.LOGGER_OPERATION.GetHashCode(), "SUCCESS");
                SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, eTrapChat.GETWCPREVIOUSHISTORY.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "SUCCESS"));
            }
            catch (Exception ex)
            {
                if (ex.Message.ToUpper().IndexOf("DB_CONNECTIVITY_FAILURE") > -1)
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.LOGGER_OPERATION.GetHashCode(), "Failed to Connect Database DSN_WMS");
                }
                else
                {
                    SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, eTrapChat.GETWCPREVIOUSHISTORY.GetHashCode(), TrapList.GetMessageDB(sProcName, sSPName, "Exception::" + ex.Message));
                }
                TextLog.DBError("", "garronor", sProcName + "|" + sSPName + "|Exception>>" + ex.ToString());
            }
            return returnTable;
        }
        #endregion
    }
}
