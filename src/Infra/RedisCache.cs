/*
 * Stores and reads JSON-serialized values in Redis through one shared, lazily created connection.
 */
using System;
using System.Threading;
using ELLERIXChat.Classes;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace GarroNor
{
    /// <summary>
    /// Keeps cached values in Redis (REDIS_SERVER setting), used when ENABLE_MEMCACHE is Y.
    /// </summary>
    public static class RedisCache
    {
        /// <summary>
        /// PublicationOnly lets racing threads each connect and keeps the first result; a failed
        /// connect is not cached, so the next access retries.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ConfigHandler.GetConfigValue("REDIS_SERVER")), LazyThreadSafetyMode.PublicationOnly);

        public static void Manage(string key, object value)
        {
            IDatabase db = connection.Value.GetDatabase();
            if (value == null)
            {
                db.KeyDelete(key);
            }
            else
            {
                // Written without expiry, replacing any previous value.
                db.StringSet(key, JsonConvert.SerializeObject(value));
            }
        }

        public static T Get<T>(string key)
        {
            RedisValue value = connection.Value.GetDatabase().StringGet(key);
            // A missing key gives default(T).
            return value.IsNullOrEmpty ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
