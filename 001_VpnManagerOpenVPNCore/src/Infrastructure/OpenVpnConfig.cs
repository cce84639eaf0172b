using System.Net;
using System.Net.Sockets;

namespace VpnManager.OpenVPN.Infrastructure
{
    /// <summary>
    /// One openvpn.exe session: the .ovpn file with its certificate and key files, and the
    /// endpoint of the management interface that openvpn.exe opens for the client.
    /// </summary>
    public class OpenVpnConfig
    {
        public class OpenVpnConfigFiles
        {
            public OpenVpnConfigFiles(string configPath, string certPath, string caPath, string keyPath)
            {
                ConfigPath = configPath;
                CertPath = certPath;
                CaPath = caPath;
                KeyPath = keyPath;
            }

            public string ConfigPath { get; }
            public string CertPath { get; }
            public string CaPath { get; }
            public string KeyPath { get; }
        }

        /// <param name="managementEndpoint">Null picks a free port on 127.0.0.1.</param>
        /// <param name="additionalArguments">Not used: the client passes no other openvpn.exe arguments.</param>
        /// <param name="displayName">Not used: the client names the adapter itself.</param>
        public OpenVpnConfig(OpenVpnConfigFiles configFiles, IPEndPoint? managementEndpoint = null,
            string? additionalArguments = null, string? displayName = null)
        {
            ConfigFiles = configFiles;
            ManagementEndpoint = managementEndpoint ?? new IPEndPoint(IPAddress.Loopback, GetFreePort());
        }

        public OpenVpnConfigFiles ConfigFiles { get; }
        public IPEndPoint ManagementEndpoint { get; }

        /// <summary>
        /// Command line of openvpn.exe: the config, its CA, certificate and key files, and the
        /// management interface. Empty file paths are left out.
        /// </summary>
        public string GetArguments()
        {
            var arguments = new List<string>();
            AddFile(arguments, "--config", ConfigFiles.ConfigPath);
            AddFile(arguments, "--ca", ConfigFiles.CaPath);
            AddFile(arguments, "--cert", ConfigFiles.CertPath);
            AddFile(arguments, "--key", ConfigFiles.KeyPath);
            arguments.Add($"--management {ManagementEndpoint.Address} {ManagementEndpoint.Port}");

            return string.Join(" ", arguments);
        }

        private static void AddFile(List<string> arguments, string option, string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                arguments.Add($"{option} \"{path}\"");
            }
        }

        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
