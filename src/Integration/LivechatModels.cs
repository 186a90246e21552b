/*
 * Plain data holders. LivechatSettings carries eight string settings for live chat, and
 * SurveyFieldData carries one survey answer as a name and value pair.
 */
namespace ELLERIXChat.Model
{
    public class LivechatSettings
    {
        public string TeamAppId { get; set; }
        public string AppId { get; set; }
        public string ClientKey { get; set; }
        public string Title { get; set; }
        public string ThemeColor { get; set; }
        public string Position { get; set; }
        public string WelcomeMessage { get; set; }
        public string OfflineMessage { get; set; }
    }

    public class SurveyFieldData
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
