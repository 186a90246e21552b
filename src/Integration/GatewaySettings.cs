/*
 * Caches the default push-to value per channel id, read from the WMS database and trimmed and
 * lower-cased. GetDefaultPushTo fills the cache lazily on first use and returns an empty string
 * for an unknown channel. RefreshGatewaySettings reloads the cache whenever it is called. A failed
 * load is logged and leaves the cache null, so the next lookup runs the query again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ELLERIX.SqlWrapper;
using GarroNor;
using WebPMS.Config;

namespace ELLERIXChat.Classes
{
    public static class GatewaySettings
    {
        private static Dictionary<int, string> defaultPushTo;

        public static void RefreshGatewaySettings()
        {
            defaultPushTo = LoadDefaultPushTo();
        }

        public static string GetDefaultPushTo(ELLERIXChat.Model.Enums.eChannel channel)
        {
            if (defaultPushTo == null)
            {
                RefreshGatewaySettings();
            }
            string pushTo;
            // The field is copied once so that a concurrent refresh cannot replace it between the
            // null check and the lookup.
            Dictionary<int, string> settings = defaultPushTo;
            return settings != null && settings.TryGetValue((int)channel, out pushTo) ? pushTo : string.Empty;
        }

        private static Dictionary<int, string> LoadDefaultPushTo()
        {
            var settings = new Dictionary<int, string>();
            try
            {
                DataTable dt;
                using (var dbFactory = new DBFactory(Constants.DSN_WMS))
                {
                    dbFactory.RunProc("SPCHAT_GET_GATEWAYSETTINGS_V1", out dt);
                }
                foreach (DataRow row in dt.Rows)
                {
                    settings[Convert.ToInt32(row["channelid"])] = row["pushto"].ToString().Trim().ToLower();
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                return null;
            }
            return settings;
        }
    }
}
