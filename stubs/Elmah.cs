// Stand-in for ELMAH's ErrorSignal: Raise appends the exception to logs/elmah_errors.log.
using System;
using System.Web;
using Stubs;

namespace Elmah
{
    public sealed class ErrorSignal
    {
        public static ErrorSignal FromCurrentContext()
        {
            return FromContext(HttpContext.Current);
        }

        public static ErrorSignal FromContext(HttpContext context)
        {
            return new ErrorSignal();
        }

        public void Raise(Exception e, HttpContext context)
        {
            string url = context != null ? context.Request.RawUrl : string.Empty;
            StubLog.Append("elmah_errors.log", StubLog.Stamp(url + " " + e));
        }
    }
}
