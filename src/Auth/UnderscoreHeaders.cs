using System.Collections.Specialized;
using System.Reflection;
using System.Web;

namespace GarroNor
{
    /// <summary>
    /// Mono's FastCGI server hands the header auth_code over as Auth-Code (every '_' becomes '-');
    /// this puts the underscore names the code reads back into the request headers.
    /// </summary>
    public static class UnderscoreHeaders
    {
        private static readonly string[] names = { "auth_code", "access_token" };
        private static readonly PropertyInfo readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Restore(HttpRequest request)
        {
            NameValueCollection headers = request.Headers;
            foreach (string name in names)
            {
                string value = headers[name.Replace('_', '-')];
                if (value == null || headers[name] != null)
                {
                    continue;
                }
                bool wasReadOnly = (bool)readOnly.GetValue(headers);
                readOnly.SetValue(headers, false);
                headers.Set(name, value);
                readOnly.SetValue(headers, wasReadOnly);
            }
        }
    }
}
