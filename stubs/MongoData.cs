// Stand-in for the MongoDB archive (ELLERIXChat MongoData): appends one JSON line a document to logs/mongo_<collection>.jsonl.
using System;
using Newtonsoft.Json;
using Stubs;

namespace ELLERIXChat
{
    public class MongoData : IDisposable
    {
        private readonly string dbName;

        public MongoData(string connectionString, string dbName)
        {
            this.dbName = dbName;
        }

        public void InsertObject<T>(T doc, string collection)
        {
            StubLog.Append(string.Format("mongo_{0}_{1}.jsonl", dbName, collection), JsonConvert.SerializeObject(doc));
        }

        public void Dispose()
        {
        }
    }
}
