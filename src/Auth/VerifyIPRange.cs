/*
 * Holds an inclusive address range as raw bytes and tests an address against it by comparing bytes
 * from the most significant end.
 */
using System.Net;

namespace GarroNor
{
    public class VerifyIPRange
    {
        private readonly byte[] from;
        private readonly byte[] to;

        public VerifyIPRange(IPAddress from, IPAddress to)
        {
            this.from = from.GetAddressBytes();
            this.to = to.GetAddressBytes();
        }

        public bool IsInRange(IPAddress ip)
        {
            byte[] check = ip.GetAddressBytes();
            // IPv4 and IPv6 byte arrays differ in length, so an address of the other family is out
            // of range.
            if (check.Length != from.Length || check.Length != to.Length)
            {
                return false;
            }

            bool lowerBoundary = true, upperBoundary = true;
            for (int i = 0; i < check.Length && (lowerBoundary || upperBoundary); i++)
            {
                if ((lowerBoundary && check[i] < from[i]) || (upperBoundary && check[i] > to[i]))
                {
                    return false;
                }
                lowerBoundary &= check[i] == from[i];
                upperBoundary &= check[i] == to[i];
            }
            return true;
        }
    }
}
