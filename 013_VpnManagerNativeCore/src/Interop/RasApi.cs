using System.Runtime.InteropServices;
using System.Text;

namespace VpnManager.Native.Core.Interop
{
    /// <summary>
    /// The rasapi32.dll calls that the client makes, with the Win32 layouts of their structures
    /// (the sizes of the earliest versions that hold the fields used; RAS takes them all).
    /// </summary>
    internal static class RasApi
    {
        public const int ErrorInvalidHandle = 6;
        private const int RasCmPreSharedKey = 0x10;
        private const int RasDialFuncNotifier = 0;

        public delegate void RasDialFunc(uint message, RasConnState state, int error);

        /// <summary>
        /// Writes the entry into the user's phonebook, then the entry's pre-shared key when there is one.
        /// </summary>
        public static void WriteEntry(string entryName, RasEntrySettings settings)
        {
            var entry = new RASENTRY
            {
                dwSize = Marshal.SizeOf<RASENTRY>(),
                dwfOptions = settings.Options,
                szLocalPhoneNumber = settings.PhoneNumber,
                dwfNetProtocols = RasEntrySettings.NetProtocolIp,
                dwFramingProtocol = RasEntrySettings.FramingPpp,
                szDeviceType = RasEntrySettings.VpnDeviceType,
                szDeviceName = settings.DeviceName,
                dwType = RasEntrySettings.EntryTypeVpn,
                dwEncryptionType = RasEntrySettings.EncryptionRequired,
                dwVpnStrategy = settings.VpnStrategy,
                dwfOptions2 = settings.Options2
            };
            Check(RasSetEntryProperties(null, entryName, ref entry, entry.dwSize, IntPtr.Zero, 0), nameof(RasSetEntryProperties));

            if (settings.PreSharedKey != null)
            {
                var credentials = new RASCREDENTIALS
                {
                    dwSize = Marshal.SizeOf<RASCREDENTIALS>(),
                    dwMask = RasCmPreSharedKey,
                    szPassword = settings.PreSharedKey
                };
                Check(RasSetCredentials(null, entryName, ref credentials, false), nameof(RasSetCredentials));
            }
        }

        /// <summary>
        /// Starts the dial and returns its handle at once; the steps arrive through the callback.
        /// </summary>
        public static IntPtr Dial(string entryName, RasEntrySettings settings, RasDialFunc callback)
        {
            var parameters = new RASDIALPARAMS
            {
                dwSize = Marshal.SizeOf<RASDIALPARAMS>(),
                szEntryName = entryName,
                szUserName = settings.UserName,
                szPassword = settings.Password
            };
            int result = RasDial(IntPtr.Zero, null, ref parameters, RasDialFuncNotifier, callback, out IntPtr connection);
            if (result != 0 && connection != IntPtr.Zero)
            {
                RasHangUp(connection);
            }

            Check(result, nameof(RasDial));
            return connection;
        }

        /// <summary>
        /// Hangs up and waits a few seconds for the port to be released, as RAS asks of its callers.
        /// </summary>
        public static void HangUp(IntPtr connection)
        {
            RasHangUp(connection);
            for (int i = 0; i < 30 && GetStatus(connection, out _, out _) != ErrorInvalidHandle; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <returns>0, or the RAS error; ErrorInvalidHandle once the connection is gone.</returns>
        public static int GetStatus(IntPtr connection, out RasConnState state, out int error)
        {
            var status = new RASCONNSTATUS { dwSize = Marshal.SizeOf<RASCONNSTATUS>() };
            int result = RasGetConnectStatus(connection, ref status);
            state = status.rasconnstate;
            error = status.dwError;
            return result;
        }

        public static bool TryGetStatistics(IntPtr connection, out long received, out long sent)
        {
            var stats = new RAS_STATS { dwSize = Marshal.SizeOf<RAS_STATS>() };
            bool ok = RasGetConnectionStatistics(connection, ref stats) == 0;
            received = stats.dwBytesRcved;
            sent = stats.dwBytesXmited;
            return ok;
        }

        public static string GetErrorText(int error)
        {
            var text = new StringBuilder(512);
            return RasGetErrorString(error, text, text.Capacity) == 0 ? $"{text} ({error})" : $"RAS error {error}";
        }

        private static void Check(int result, string function)
        {
            if (result != 0)
            {
                throw new InvalidOperationException($"{function} failed: {GetErrorText(result)}");
            }
        }

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasSetEntryProperties(string? lpszPhonebook, string lpszEntry, ref RASENTRY lpRasEntry,
            int dwEntryInfoSize, IntPtr lpbDeviceInfo, int dwDeviceInfoSize);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasSetCredentials(string? lpszPhonebook, string lpszEntry, ref RASCREDENTIALS lpCredentials,
            bool fClearCredentials);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasDial(IntPtr lpRasDialExtensions, string? lpszPhonebook, ref RASDIALPARAMS lpRasDialParams,
            int dwNotifierType, RasDialFunc lpvNotifier, out IntPtr lphRasConn);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasHangUp(IntPtr hrasconn);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);

        [DllImport("rasapi32.dll")]
        private static extern int RasGetConnectionStatistics(IntPtr hRasConn, ref RAS_STATS lpStatistics);

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RasGetErrorString(int uErrorValue, StringBuilder lpszErrorString, int cBufSize);

        // RASENTRYW up to dwRedialPause (WINVER 0x501).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RASENTRY
        {
            public int dwSize;
            public uint dwfOptions;
            public int dwCountryID;
            public int dwCountryCode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string szAreaCode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szLocalPhoneNumber;
            public int dwAlternateOffset;
            public int ipaddr;
            public int ipaddrDns;
            public int ipaddrDnsAlt;
            public int ipaddrWins;
            public int ipaddrWinsAlt;
            public int dwFrameSize;
            public int dwfNetProtocols;
            public int dwFramingProtocol;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szScript;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szAutodialDll;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szAutodialFunc;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string szX25PadType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)] public string szX25Address;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)] public string szX25Facilities;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 201)] public string szX25UserData;
            public int dwChannels;
            public int dwReserved1;
            public int dwReserved2;
            public int dwSubEntries;
            public int dwDialMode;
            public int dwDialExtraPercent;
            public int dwDialExtraSampleSeconds;
            public int dwHangUpExtraPercent;
            public int dwHangUpExtraSampleSeconds;
            public int dwIdleDisconnectSeconds;
            public int dwType;
            public int dwEncryptionType;
            public int dwCustomAuthKey;
            public Guid guidId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szCustomDialDll;
            public int dwVpnStrategy;
            public uint dwfOptions2;
            public uint dwfOptions3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szDnsSuffix;
            public int dwTcpWindowSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPrerequisitePbk;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szPrerequisiteEntry;
            public int dwRedialCount;
            public int dwRedialPause;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RASCREDENTIALS
        {
            public int dwSize;
            public int dwMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szPassword;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szDomain;
        }

        // RASDIALPARAMSW up to dwCallbackId (WINVER 0x401).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RASDIALPARAMS
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szPhoneNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szCallbackNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szPassword;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szDomain;
            public int dwSubEntry;
            public UIntPtr dwCallbackId;
        }

        // RASCONNSTATUSW up to szPhoneNumber (WINVER 0x401).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RASCONNSTATUS
        {
            public int dwSize;
            public RasConnState rasconnstate;
            public int dwError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szPhoneNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAS_STATS
        {
            public int dwSize;
            public uint dwBytesXmited;
            public uint dwBytesRcved;
            public uint dwFramesXmited;
            public uint dwFramesRcved;
            public uint dwCrcErr;
            public uint dwTimeoutErr;
            public uint dwAlignmentErr;
            public uint dwHardwareOverrunErr;
            public uint dwFramingErr;
            public uint dwBufferOverrunErr;
            public uint dwCompressionRatioIn;
            public uint dwCompressionRatioOut;
            public uint dwBps;
            public uint dwConnectDuration;
        }
    }
}
