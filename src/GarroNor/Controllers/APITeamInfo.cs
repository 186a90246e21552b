/*
 * Validates, saves and deletes team integration details through stored-procedure wrappers, turning
 * each integer result code into an APIResponse built from a localized message looked up by key.
 * ValidateIntegrationDetails runs only the key and URL check. SaveIntegrationDetails repeats that
 * check and, only on code 1, saves the details; for a new positive team id it then registers eight
 * event rules, each stored as indented JSON text with @@...@@ tokens. DeleteIntegrationDetails
 * removes an integration by id and refreshes gateway settings afterwards. All three write their
 * latest result code into the shared outValue field, and their catch blocks log exceptions and
 * return an internal-error response instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using ELLERIXChat.SqlWrapper;
using ELLERIXChat.Classes;
using WebPMS.Classes;
using WebPMS.Config;
using System.Web.Http.Description;
using GarroNor.Exceptions;
using GarroNor.Models;
using WebPMS.Classes.Database;
using Newtonsoft.Json;
using ELLERIXChat.Model;



namespace GarroNor
{
    /// <summary>
    /// This class contains methods for CRUD TeamInfo
    /// </summary>
    public class APITeamInfo
    {
        /// <summary>
        /// Triggered outValue result from stored procedure
        /// </summary>
        private string outValue = string.Empty;

        /// <summary>
        /// Language passed to every message lookup; the shown code sets it only here, so response
        /// texts come in the eLanguage.ENG variant.
        /// </summary>
        private int langCode = (int)eLanguage.ENG;

        /// <summary>
        /// To validate ELLERIXChatUrl, TeamSecretKey and Asset exists
        /// </summary>
        /// <param name="validate"></param>
        /// <returns></returns>
        public APIResponse ValidateIntegrationDetails(Validate validate)
        {
            // Starts at 10, which is none of the codes 1 to 6 checked below, so if the call leaves
            // it unchanged the final else branch returns the invalid key/URL failure.
            int resp = 10;
            APIResponse apiResponse = new APIResponse();
            MessageProp resultMsg = null;

            try
            {
                // A new wrapper is created per call; nothing from it is kept on this object.
                SqlChatApiActions actions = new SqlChatApiActions();
                // The wrapper reports its outcome only through resp; converting it to a string
                // lets the branches compare against "1" to "6".
                actions.ValidateIntegrationDetails(validate.teamsecret, validate.imichaturl, ref resp);
                // outValue is an instance field, so the last result stays on the object after the
                // method returns; the branches read it only right after it is set here.
                this.outValue = resp.ToString();

                // Code 1 means the secret key and URL passed, and the success response carries no
                // payload (null); codes 2 to 6 each map to one message key, and every other code,
                // including an unchanged 10, falls to the generic invalid key/URL message.
                if (this.outValue == "1")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_VALID_INFO", this.langCode);
                    APICommon.SetSuccess(ref apiResponse, resultMsg, null);

                }
                else if (this.outValue == "2")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_IMICHATURL", this.langCode);
                    // Failure responses copy the message code, HTTP status and text from the
                    // looked-up message, so the status the caller sees comes from the message data
                    // rather than from this code.
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);

                }
                else if (this.outValue == "3")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMSECRET_KEY", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else if (this.outValue == "4")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_PERMISSION", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else if (this.outValue == "5")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_ASSET_EXIST", this.langCode); 
                    
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }

                else if (this.outValue == "6")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_DIFFERENT_TEAMSECRETKEY_EXIST", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMSECRETKEY/URL", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                return apiResponse;
            }
            catch (Exception ex)
            {
                // Log the exceptions here
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);

                // Any exception from the database call, the message lookup or response building
                // ends up here; the catch does not rethrow, and it returns a failure built from
                // the internal-error message.
                resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", this.langCode); //Setting Internal Error incase of Exception
                APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                return apiResponse;
            }

        }

        /// <summary>
        /// To Save Integration Details
        /// </summary>
        /// <param name="save"></param>
        /// <returns></returns>
        public APIResponse SaveIntegrationDetails(Save save)
        {
            // Both start outside the meaningful ranges: resp at 10 for the same fallback reason as
            // in validation, and teamId at -1 so the rule setup below is skipped unless the save
            // call writes a positive id.
            int resp = 10;
            int teamId = -1;
            APIResponse apiResponse = new APIResponse();
            MessageProp resultMsg = null;

            // Reused for each rule's JSON; every rule overwrites it before its own call.
            string ceRuleText = string.Empty;

            try
            {
                SqlChatApiActions actions = new SqlChatApiActions();
                // Same check as ValidateIntegrationDetails, so nothing is saved unless the key and
                // URL check returns 1; the other codes map to the same messages as there.
                actions.ValidateIntegrationDetails(save.teamsecret, save.imichaturl, ref resp);
                this.outValue = resp.ToString();

                if (this.outValue == "1")
                {
                    // Read from configuration on each save and passed to the save call with the
                    // request fields.
                    string ceMtURL = ConfigHandler.GetConfigValue("CE_MTURL");
                    // Writes a new result into resp and the team id into teamId; outValue is then
                    // overwritten with this second result, so the branches after it test the save
                    // outcome, not the validation.
                    actions.SaveIntegrationDetails(save.teamsecret, save.integrationId, save.name, save.imichaturl, save.teamsecret, ceMtURL, "garronor", ref resp, ref teamId);
                    this.outValue = resp.ToString();

                    // Codes 1 and 2 from the save both count as success, but only code 1 with a
                    // positive teamId adds rules; for example a result of 2 returns the same
                    // success message and audit entry without adding any rule.
                    if (this.outValue == "1" || this.outValue=="2")
                    {
                        if (this.outValue == "1" && teamId > 0)
                        {
                            //Create Chat
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.chat_created.ToString() },
                        { "chatid", "@@chat id@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            // Each rule is stored as JSON text such as {"event_type": ...,
                            // "chatid": "@@chat id@@", ...}; the @@...@@ tokens are written as
                            // literal text and are not substituted by this code.
                            actions.AddIntegrationRulesCE(teamId, "CEChatCreated", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_ChatCreated, String.Empty, "garronor", ceRuleText, ref resp);

                            // resp is reused by every rule call, so each check has to follow its
                            // own call directly; a failed rule is only logged with its code, the
                            // remaining rules are still attempted and the response stays a
                            // success.
                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for Chat_Created" + resp);
                            }


                            //Chat Transfer
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.chatTransferred.ToString() },
                                { "message", "Transferred to @@agent name@@ on @@timestamp@@" },
                                { "chatid", "@@chat id@@" },
                                { "agent", "@@agent name@@" },
                                { "transactionid", "@@transactionid@@" }
                                 }, Formatting.Indented);
                            // Rule name and rule type are separate arguments; here the name
                            // CEChatAccepted is paired with the CE_ChatTransfered type and the
                            // chatTransferred event.
                            actions.AddIntegrationRulesCE(teamId, "CEChatAccepted", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_ChatTransfered, String.Empty, "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for chatTransferred" + resp);
                            }

                            //Customer Unattended 15 Min
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() {
                                { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.customer_unattended.ToString() },
                                { "wait_time", "15" },
                                { "chatid", "@@chat id@@" },
                                { "transactionid", "@@transactionid@@" }
                                }, Formatting.Indented);
                            // The three unattended-customer rules share one rule type and differ
                            // in name and wait time, given both as the fifth argument and as
                            // wait_time in the JSON; here both carry "15".
                            actions.AddIntegrationRulesCE(teamId, "CEWaitTime15", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_CustomerUnattended, "15", "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for Customer_Unattended_15min" + resp);
                            }

                            //Customer Unattended 60 Min
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.customer_unattended.ToString() },
                        { "wait_time", "60" },
                        { "chatid", "@@chat id@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            // Same as the 15-minute rule, with "60" in both the argument and the
                            // JSON.
                            actions.AddIntegrationRulesCE(teamId, "CEWaitTime60", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_CustomerUnattended, "60", "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for Customer_Unattended_60min" + resp);
                            }


                            //Customer Unattended 90 Min
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.customer_unattended.ToString() },
                        { "wait_time", "90" },
                        { "chatid", "@@chat id@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            // Same pattern with "90" in both places.
                            actions.AddIntegrationRulesCE(teamId, "CEWaitTime90", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_CustomerUnattended, "90", "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for Customer_Unattended_90min" + resp);
                            }

                            //Chat Picked
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.chatPicked.ToString() },
                        { "message", "Picked up by @@agent name@@ on @@timestamp@@" },
                        { "chatid", "@@chat id@@" },
                        { "agent", "@@agent name@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            // The picked, closed and reopened rules add a message template and an
                            // agent token besides the chat and transaction tokens, and pass an
                            // empty value argument.
                            actions.AddIntegrationRulesCE(teamId, "CEChatPicked", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_ChatPicked, String.Empty, "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for CE_ChatPicked" + resp);
                            }

                            //Close Chat
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.chat_closed.ToString() },
                        { "message", "Closed by @@agent name@@ on @@timestamp@@" },
                        { "chatid", "@@chat id@@" },
                        { "agent", "@@agent name@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            actions.AddIntegrationRulesCE(teamId, "CECloseChat", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_ChatClosed, String.Empty, "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for CE_ChatClosed" + resp);
                            }

                            // The reopen rule pairs the chat_reopen event with the CE_ChatResumed
                            // rule type.
                            ceRuleText = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "event_type", ELLERIXChat.Data.enum_api_ce_event_type.chat_reopen.ToString() },
                        { "message", "Reopened by @@agent name@@ on @@timestamp@@" },
                        { "chatid", "@@chat id@@" },
                        { "agent", "@@agent name@@" },
                        { "transactionid", "@@transactionid@@" }
                         }, Formatting.Indented);
                            actions.AddIntegrationRulesCE(teamId, "CEReOpenChat", ((int)eRuleStatusActions.Enabled), (int)eRuleType.CE_ChatResumed, String.Empty, "garronor", ceRuleText, ref resp);

                            if (resp != (int)SqlNoException.Return_NoException)
                            {
                                TextLog.Error("", "garronor", "ChatEngine Integration Rules Failed to Add Rules for CE_ChatReOpen" + resp);
                            }
                        }
                        // Reached for save codes 1 and 2 whatever the individual rule results
                        // were.
                        resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INTEGRATIONDETAILS_SUCCESS", this.langCode);
                        APICommon.SetSuccess(ref apiResponse, resultMsg, null);
                        // The audit entry records the integration id, name and URL, but not the
                        // secret key.
                        TextLogger.StoreAuditLogs("IMICHAT", DBLogger.eLogType.API, "SaveIntegrationDetails", "Save", "Saved Integration Details: IntegrationId:" + save.integrationId +" Name:" + save.name+" IMIchatUrl:"+save.imichaturl);
                    }

                    // Runs after the success block rather than as an else; it cannot match when
                    // that block ran, since only the save call sets outValue here. Code 3 means
                    // the integration id already exists; any other save code leaves apiResponse as
                    // constructed, with neither SetSuccess nor SetFail applied.
                    if (this.outValue == "3")
                    {
                        resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INTEGRATIONID_EXISTS", this.langCode);
                        APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                    }

                }
                else if (this.outValue == "2")
                {
                    // These branches handle validation codes 2 to 6 and the fallback, mirroring
                    // ValidateIntegrationDetails; no save is attempted on them.
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_IMICHATURL", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);

                }
                else if (this.outValue == "3")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMSECRET_KEY", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else if (this.outValue == "4")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_PERMISSION", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else if (this.outValue == "5")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_ASSET_EXIST", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }

                else if (this.outValue == "6")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_DIFFERENT_TEAMSECRETKEY_EXIST", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }
                else
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMSECRETKEY/URL", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }

                return apiResponse;
            }
            catch (Exception ex)
            {
                // Log the exceptions here
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                // An exception thrown partway through the rules, after the save call has run, also
                // ends here; the save is not undone by this code, and the caller gets the
                // internal-error response.
                resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", this.langCode);
                APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                return apiResponse;
            }


        }
        /// <summary>
        ///  To Delete Integration Details
        /// </summary>
        /// <param name="delete"></param>
        /// <returns></returns>
        public APIResponse DeleteIntegrationDetails(Delete delete)
        {
            // resp at 10 matches neither branch below, so if the call does not set it the response
            // is returned as constructed.
            int resp = 10;
            APIResponse apiResponse = new APIResponse();
            MessageProp resultMsg = null;

            try
            {
                SqlChatApiActions actions = new SqlChatApiActions();

                // Only the integration id is needed; the result arrives through resp.
                actions.DeleteIntegrationDetails(delete.integrationId, ref resp);

                this.outValue = resp.ToString();

                // 1 means deleted and 2 means unknown id; any other code gets neither SetSuccess
                // nor SetFail.
                if (this.outValue == "1")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_DELETE_INTDETAILS_SUCCESS", this.langCode);
                    APICommon.SetSuccess(ref apiResponse, resultMsg, null);
                    // Audit entry written only on code 1, after the success response is set.
                    TextLogger.StoreAuditLogs("IMICHAT", DBLogger.eLogType.API, "DeleteIntegrationDetails", "Delete", "Deleted IntegrationId: "+delete.integrationId);

                }   
                else if (this.outValue == "2")
                {
                    resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_INTEGRATIONID", this.langCode);
                    APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                }

                return apiResponse;
            }
            catch (Exception ex)
            {
                // Log the exceptions here
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                resultMsg = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", this.langCode);
                APICommon.SetFail(ref apiResponse, resultMsg.MessageCode, resultMsg.HttpStatusCode, resultMsg.Message);
                return apiResponse;
            }
            finally
            {
                // The finally block refreshes gateway settings on every exit: after a delete,
                // after an unknown id and after an exception.
                GatewaySettings.RefreshGatewaySettings();
            }
        }
    }
}
