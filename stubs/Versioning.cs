// Stand-in for Microsoft.AspNet.WebApi.Versioning (Microsoft.Web.Http): the versioning types the code names.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Microsoft.Web.Http
{
    public sealed class ApiVersion
    {
        private readonly int major;
        private readonly int minor;

        private ApiVersion(int major, int minor)
        {
            this.major = major;
            this.minor = minor;
        }

        /// <summary>
        /// Only numeric major.minor text parses here, and a missing minor becomes 0. The library
        /// also accepts group dates such as 2016-07-01 and status suffixes such as 1.0-Beta, but
        /// this stub's int.Parse throws on them.
        /// </summary>
        public static ApiVersion Parse(string text)
        {
            string[] parts = text.Split('.');
            return new ApiVersion(int.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : 0);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ApiVersion;
            return other != null && other.major == major && other.minor == minor;
        }

        public override int GetHashCode()
        {
            return major * 397 ^ minor;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ApiVersionAttribute : Attribute
    {
        public ApiVersionAttribute(string version)
        {
            Versions = new[] { ApiVersion.Parse(version) };
        }

        public IEnumerable<ApiVersion> Versions { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MapToApiVersionAttribute : Attribute
    {
        public MapToApiVersionAttribute(string version)
        {
            Versions = new[] { ApiVersion.Parse(version) };
        }

        public IEnumerable<ApiVersion> Versions { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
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
        internal ErrorResponseContext(HttpRequestMessage request)
        {
            Request = request;
        }

        public HttpRequestMessage Request { get; private set; }
    }
}
