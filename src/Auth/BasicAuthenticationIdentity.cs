/*
 * A GenericIdentity with authentication type "Basic", named by the key, that also keeps the key
 * and domain as properties.
 */
using System.Security.Principal;

namespace GarroNor
{
    public class BasicAuthenticationIdentity : GenericIdentity
    {
        public BasicAuthenticationIdentity(string key, string domain) : base(key, "Basic")
        {
            this.key = key;
            this.domain = domain;
        }

        public string key { get; private set; }
        public string domain { get; private set; }
    }
}
