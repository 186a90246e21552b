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

        /// <summary>
        /// Appends to a file, whereas ELMAH fires its Raised event.
        /// </summary>
        public void Raise(Exception e, HttpContext context)
        {
            StubLog.Append("elmah_errors.log", StubLog.Stamp(context.Request.RawUrl + " " + e));
        }
    }
}
