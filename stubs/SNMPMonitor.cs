// Stand-in for the SNMP monitoring server (ELLERIXChat SNMPMonitor): appends each trap it would send to logs/snmp.log.
using System;
using Stubs;

namespace ELLERIXChat.Classes
{
    public static class SNMPMonitor
    {
        public static void Send(int eventType, Enum level, int trapCode, string message)
        {
            StubLog.Append("snmp.log", StubLog.Stamp(string.Format("{0}|{1}|{2}|{3}", eventType, level, trapCode, message)));
        }
    }
}
