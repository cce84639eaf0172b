/*
 * Converts between IPAddress and integers: an address's bytes are read as a big-endian uint, and a
 * long becomes an IPAddress.
 */
using System;
using System.Net;

namespace H.Wfp.Extensions
{
    public static class IpAddressExtensions
    {
        public static uint ToInteger(this IPAddress address)
        {
            address = address ?? throw new ArgumentNullException(nameof(address));

            var bytes = address.GetAddressBytes();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return BitConverter.ToUInt32(bytes, 0);
        }

        public static IPAddress ToIpAddress(this long address) => new(address);
    }
}
