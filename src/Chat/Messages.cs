/*
 * Plain data carriers with public fields and no behaviour. There is an inbound channel message and
 * an email message, each with ids, arrival and creation times, a batch id and retry fields. There
 * is also a conversation summary and a single conversation history entry.
 */
using System;

namespace ELLERIXChat.Model
{
    public class MOMessage
    {
        public string attachments;
        public string batchid;
        public DateTime createdDate;
        public string filter;
        public string jsonData;
        public DateTime m_ArrivalDateTime;
        public int m_ChannelId;
        public long m_Id;
        public int m_intTPServiceId;
        public string m_strDestinationAddr;
        public string m_strSourceAddr;
        public string m_strText;
        public string m_strWINTransactionID;
        public int m_TPNetworkID;
        public int retry_count;
        public int retry_next;
        public string serviceKey;
        public string socialId;
    }

    public class EmailMessage
    {
        public string batchid;
        public DateTime createdDate;
        public DateTime m_ArrivalDateTime;
        public string m_attchements;
        public string m_transid;
        public string m_from;
        public string m_to;
        public string m_subject;
        public string m_body;
        public string m_bodyHtml;
        public string m_strippedtext;
        public long m_Id;
        public int retry_count;
        public int retry_next;
    }
}

namespace ELLERIXChat.Classes
{
    /// <summary>
    /// Every id here, including the conversation and chat ids, is kept as a string.
    /// </summary>
    public class ConvInfo
    {
        public string convid;
        public string chatid;
        public string mob;
        public string agent;
        public string channel;
    }

    public class ConvHistory
    {
        public string agentid;
        public string mttid;
        public string msg;
        public string msgtype;
        public string senderid;
        public string tmplid;
        public string historyid;
        public string motid;
        public string hasspam;
        /// <summary>
        /// The only non-string field of a history entry; the other values, including hasspam, are
        /// held as text.
        /// </summary>
        public DateTime datetrans;
    }
}
