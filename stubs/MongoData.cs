// Stand-in for the MongoDB archive (ELLERIXChat MongoData): appends one JSON line a document to logs/mongo_<collection>.jsonl.
using System;
using Newtonsoft.Json;
using Stubs;

namespace ELLERIXChat
{
    public class MongoData : IDisposable
    {
        public MongoData(string connectionString, string dbName)
        {
        }

        public void InsertObject<T>(T doc, string collection)
        {
            StubLog.Append("mongo_" + collection + ".jsonl", JsonConvert.SerializeObject(doc));
        }

        public void Dispose()
        {
        }
    }
}
