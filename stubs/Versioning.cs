// Stand-in for Microsoft.AspNet.WebApi.Versioning (Microsoft.Web.Http): the versioning types the code names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Microsoft.Web.Http
{
    public sealed class ApiVersion : IEquatable<ApiVersion>
    {
        public ApiVersion(int majorVersion, int minorVersion)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public int MajorVersion { get; private set; }

        public int MinorVersion { get; private set; }

        public static ApiVersion Parse(string text)
        {
            var parts = (text ?? string.Empty).Split('.');
            int major, minor = 0;
            if (parts.Length > 2 || !int.TryParse(parts[0], out major) || (parts.Length == 2 && !int.TryParse(parts[1], out minor)))
            {
                throw new FormatException("Invalid API version: " + text);
            }
            return new ApiVersion(major, minor);
        }

        public bool Equals(ApiVersion other)
        {
            return other != null && other.MajorVersion == MajorVersion && other.MinorVersion == MinorVersion;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ApiVersion);
        }

        public override int GetHashCode()
        {
            return MajorVersion * 397 ^ MinorVersion;
        }

        public override string ToString()
        {
            return MajorVersion + "." + MinorVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class ApiVersionAttribute : Attribute
    {
        public ApiVersionAttribute(string version)
        {
            Versions = new[] { ApiVersion.Parse(version) };
        }

        public IEnumerable<ApiVersion> Versions { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class MapToApiVersionAttribute : Attribute
    {
        public MapToApiVersionAttribute(string version)
        {
            Versions = new[] { ApiVersion.Parse(version) };
        }

        public IEnumerable<ApiVersion> Versions { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ApiVersionNeutralAttribute : Attribute
    {
    }
}

namespace Microsoft.Web.Http.Versioning
{
    public interface IErrorResponseProvider
    {
        HttpResponseMessage CreateResponse(ErrorResponseContext context);
    }

    public class ErrorResponseContext
    {
        public ErrorResponseContext(HttpRequestMessage request)
        {
            Request = request;
        }

        public HttpRequestMessage Request { get; private set; }
    }
}

namespace Microsoft.Web.Http.Routing
{
    public sealed class ApiVersionRouteConstraint
    {
    }
}
