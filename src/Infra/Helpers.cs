/*
 * Gathers small helpers for the chat code: time-zone conversion between server local time and a
 * user's zone, DataTable date formatting built on it, lenient enum parsing, trap messages, ID and
 * input format checks, and the caller's address. ConvertDateTimetoUIFormat relies on
 * CustomTime.GetUserDateTime, which leaves a time unchanged whenever the zone id is empty or
 * unknown, and both trap senders format their text through TrapList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace ELLERIXChat.Classes
{
    public static class CustomTime
    {
        public static DateTime Get()
        {
            // Both Get and Set return the server's local clock; Set does not change any stored
            // time.
            return DateTime.Now;
        }

        public static DateTime Set()
        {
            return DateTime.Now;
        }

        public static DateTime GetServerDateTime(string timeZone, DateTime time)
        {
            TimeZoneInfo zone = FindZone(timeZone);
            // Kind is reset to Unspecified so ConvertTime reads the value as wall-clock time in
            // the user's zone instead of rejecting a Local or Utc kind that disagrees with it;
            // with zone India Standard Time and a server on UTC, 10:00 becomes 04:30.
            return zone == null ? time : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), zone, TimeZoneInfo.Local);
        }

        public static DateTime GetUserDateTime(string timeZone, DateTime time)
        {
            TimeZoneInfo zone = FindZone(timeZone);
            // The reverse direction: the value is read as server local time and shifted into the
            // user's zone.
            return zone == null ? time : TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeZoneInfo.Local, zone);
        }

        private static TimeZoneInfo FindZone(string timeZone)
        {
            try
            {
                // An empty id gives null, and a failed lookup is caught and also gives null, so
                // both callers fall back to the unconverted time.
                return string.IsNullOrEmpty(timeZone) ? null : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            }
            catch
            {
                return null;
            }
        }
    }

    public static class ChatGeneral
    {
        public static void ConvertDateTimetoUIFormat(string timeZone, DataTable table, string sourceColumn, string destinationColumn)
        {
            // Adds the destination as a string column when absent; rows whose source cell is not a
            // DateTime, such as DBNull, are left untouched.
            if (!table.Columns.Contains(destinationColumn))
            {
                table.Columns.Add(destinationColumn, typeof(string));
            }
            foreach (DataRow row in table.Rows)
            {
                if (row[sourceColumn] is DateTime)
                {
                    row[destinationColumn] = CustomTime.GetUserDateTime(timeZone, (DateTime)row[sourceColumn]).ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
        }

        public static T EnumParse<T>(string value, T defaultValue) where T : struct
        {
            T result;
            // Case-insensitive; an unknown name gives defaultValue, while a numeric string parses
            // to that number even when no member has it.
            return Enum.TryParse(value, true, out result) ? result : defaultValue;
        }

        public static void SendSuccessTrap(eTrapChat trap, string method, string proc)
        {
            SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Info, trap.GetHashCode(), TrapList.GetMessageDB(method, proc, "SUCCESS"));
        }

        public static void SendFailureTrap(Exception ex, eTrapChat trap, string method, string proc, string dsn)
        {
            // Success and failure use the same event type and differ in level and status text:
            // method Save, proc SP_X and DSN_CHAT give Save|SP_X|FAILURE DSN_CHAT followed by the
            // exception message.
            SNMPMonitor.Send(SNMPCodes.EVENT_TYPE_INFO, eTrapLevel.Fatal, trap.GetHashCode(), TrapList.GetMessageDB(method, proc, "FAILURE " + dsn + " " + ex.Message));
        }
    }

    public static class SNMPCodes
    {
        public const int EVENT_TYPE_INFO = 1;
    }

    public enum eTrapLevel
    {
        Info,
        Fatal
    }

    public enum eTrapChat
    {
        SP_ERROR, LOGGER_OPERATION, DB_INSERT_SUCCESS, CHECK_CASEID, INSERT_CUSTOMER, CHECK_SOCIALID, CREATE_CASE, INSERT_UPLOADUSERDETAILS, CHANNEL_FOUND,
        VALIDATE_INTEGRATION_DETAILS, SAVE_INTEGRATION_DETAILS, DELETE_INTEGRATION_DETAILS, INSERT_ATTACHMENTS, UPDATE_INSERTATTACHMENTCOUNT, API_SETCHATMETADATA, ADD_INTEGRATION_RULE, ADD_INTEGRATION_PARAMATER,
        GETWIDGETSTYLES, GETCONVERSION, GETCHATHISTORYLIST, UPDATE_BOT_SESSION, APICHECKASSIGNEEEXISTSRNOT, CHECKASSIGNEEROLE, MTMO_PARAM_SAVE, GETWCPREVIOUSHISTORY
    }

    public static class TrapList
    {
        public static string GetMessageDB(string method, string proc, string status)
        {
            // Joins method, procedure and status with pipes, in that order.
            return string.Format("{0}|{1}|{2}", method, proc, status);
        }
    }

    public static class Tools
    {
        public static string GenerateID()
        {
            // 32 lowercase hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public static bool IsNumeric(string value)
        {
            return value.IsNumeric();
        }

        public static bool IsAlphaNumeric(string value)
        {
            // ASCII letters and digits only; null or empty is false.
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[a-zA-Z0-9]+$");
        }

        public static bool IsValidEmail(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public static class DictionaryHelper
    {
        public static string GetValue(Dictionary<string, string> dictionary, string key)
        {
            return dictionary.GetValue(key);
        }
    }

    public class WmsContext
    {
        public static WmsContext Instance
        {
            // Each access returns a new instance with no state of its own.
            get { return new WmsContext(); }
        }

        public string IP
        {
            // Reads the current request, so this only works while an HTTP request is being served.
            get { return HttpContext.Current.Request.UserHostAddress; }
        }
    }
}
