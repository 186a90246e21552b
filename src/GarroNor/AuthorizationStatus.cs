/*
 * Lists the three results an authorization check can report to its caller.
 */
using System.Collections.Concurrent;


namespace GarroNor
{
    public enum AuthorizationStatus
    {
        Success,
        Unauthorized,
        ExpiredToken
    }
}
