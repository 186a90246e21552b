/*
 * Contract for internal API data access. It queues a forget-customer request, reads live-chat
 * settings with a result code in an out parameter, and saves survey answers.
 */
using System.Collections.Generic;
using ELLERIXChat.Model;

namespace ELLERIXChat.Contract
{
    public interface IAPIInternalRepository
    {
        int AddForgetCustomerRequest(int groupId, string customerIdentifier, string customerId, CustomerIdType customerIdType, QueueStatus queueStatus, string createdBy);

        LivechatSettings GetLivechatSettings(string serviceKey, string host, string ip, out int responseCode);

        bool UpdateSurveyData(string browserThumbprint, string threadId, string socialId, List<SurveyFieldData> fields);
    }
}
