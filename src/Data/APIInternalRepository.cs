/*
 * Three stored procedure calls: queueing a request to forget a customer, loading live chat widget
 * settings for a service key and host, and saving survey answers. The first two catch and log any
 * exception and turn it into a failure value. UpdateSurveyData has no try/catch, so its errors
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ELLERIX.SqlWrapper;
using ELLERIXChat.Classes;
using ELLERIXChat.Contract;
using ELLERIXChat.Model;
using GarroNor;
using WebPMS.Config;

namespace ELLERIXChat.Data
{
    public class APIInternalRepository : IAPIInternalRepository
    {
        /// <summary>
        /// Both enums are sent as their numeric values; the RETVAL code is returned, or -1 after
        /// logging when anything throws.
        /// </summary>
        public int AddForgetCustomerRequest(int groupId, string customerIdentifier, string customerId, CustomerIdType customerIdType, QueueStatus queueStatus, string createdBy)
        {
            try
            {
                using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, groupId);
                    dbFactory.AddInParam("CUSTOMERIDENTIFIER", SqlType.nVARCHAR, customerIdentifier);
                    dbFactory.AddInParam("CUSTOMERID", SqlType.nVARCHAR, customerId);
                    dbFactory.AddInParam("CUSTOMERIDTYPE", SqlType.INT, (int)customerIdType);
                    dbFactory.AddInParam("QUEUESTATUS", SqlType.INT, (int)queueStatus);
                    dbFactory.AddInParam("CREATEDBY", SqlType.nVARCHAR, createdBy);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 10);
                    dbFactory.RunProc("SPCHAT_API_ADD_FORGETCUSTOMER_V1");
                    return Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// responseCode carries the procedure's code. Any code above 100, or an empty result, gives
        /// null, and an exception gives null with responseCode 500, so callers should check both
        /// the null and the code. Only the first row is mapped.
        /// </summary>
        public LivechatSettings GetLivechatSettings(string serviceKey, string host, string ip, out int responseCode)
        {
            try
            {
                DataTable dt;
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.AddInParam("SERVICEKEY", SqlType.nVARCHAR, serviceKey);
                    dbFactory.AddInParam("HOST", SqlType.nVARCHAR, host);
                    dbFactory.AddOutParam("RESPONSECODE", SqlType.INT, 10);
                    dbFactory.RunProc("SPCHAT_API_GET_LIVECHAT_SETTINGS_V1", out dt);
                    responseCode = Convert.ToString(dbFactory.GetOutValue("RESPONSECODE")).GetInt();
                }
                if (responseCode > 100 || dt.Rows.Count == 0)
                {
                    return null;
                }
                DataRow dr = dt.Rows[0];
                // Result columns are lowercase and map one to one onto the settings fields, for
                // example welcomemsg onto WelcomeMessage.
                return new LivechatSettings
                {
                    TeamAppId = dr["teamappid"].ToString(),
                    AppId = dr["appid"].ToString(),
                    ClientKey = dr["clientkey"].ToString(),
                    Title = dr["title"].ToString(),
                    ThemeColor = dr["themecolor"].ToString(),
                    Position = dr["position"].ToString(),
                    WelcomeMessage = dr["welcomemsg"].ToString(),
                    OfflineMessage = dr["offlinemsg"].ToString()
                };
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                responseCode = 500;
                return null;
            }
        }

        /// <summary>
        /// Returns true only when OUTVAL is 100; every other code gives false.
        /// </summary>
        public bool UpdateSurveyData(string browserThumbprint, string threadId, string socialId, List<SurveyFieldData> fields)
        {
            using (var dbFactory = new DBFactory(Constants.DSN_WMS))
            {
                dbFactory.AddInParam("BROWSERTHUMBPRINT", SqlType.nVARCHAR, browserThumbprint);
                dbFactory.AddInParam("THREADID", SqlType.nVARCHAR, threadId);
                dbFactory.AddInParam("SOCIALID", SqlType.nVARCHAR, socialId);
                // A null list is stored as the JSON for an empty list, [], so the procedure always
                // receives an array.
                dbFactory.AddInParam("FIELDS", SqlType.nTEXT, Newtonsoft.Json.JsonConvert.SerializeObject(fields ?? new List<SurveyFieldData>()));
                dbFactory.AddInParam("REQDATE", SqlType.DATETIME, CustomTime.Get());
                dbFactory.AddOutParam("OUTVAL", SqlType.INT, 10);
                dbFactory.RunProc("SPCHAT_API_UPDATE_SURVEYDATA_V1");
                return Convert.ToString(dbFactory.GetOutValue("OUTVAL")).GetInt() == 100;
            }
        }
    }
}
