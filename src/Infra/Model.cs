/*
 * Holds the shared API model types: log and language enums, the generic response envelope and
 * pagination links.
 */
namespace ELLERIXChat.Model
{
    public enum LogType
    {
        Information
    }

    public enum eLanguage
    {
        /// <summary>
        /// Its value 1 is the language code in message catalogue keys.
        /// </summary>
        ENG = 1
    }

    /// <summary>
    /// Response envelope of the API.
    /// </summary>
    public class ActionResponse<T>
    {
        public int StatusCode { get; set; }
        public string Description { get; set; }
        public T Response { get; set; }
    }

    public class PaginationLinks
    {
        public string First { get; set; }
        public string Previous { get; set; }
        public string Next { get; set; }
        public string Last { get; set; }
    }
}
