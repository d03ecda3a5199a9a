/*
 * Builds and opens the WMI scope for the IIS WebAdministration namespace on a local or remote
 * host, choosing credentials and security levels from the arguments. The other API classes take a
 * Connection and run their queries against its Scope. They pass user values through
 * EscapeQueryValue before placing them in quoted query text.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;

namespace IIS.Actions.IIS7.API
{
    internal class Connection
    {
        private const string WmiWebAdministration = "root\\WebAdministration";

        public Connection(string hostname, string username, SecureString password)
        {
            // The scope is connected here, so constructing a Connection fails if the host cannot
            // be reached or the credentials are rejected.
            this.Scope = this.CreateManagementScope(hostname, CreateConnectionObject(hostname, username, password));
        }

        public static ConnectionOptions CreateConnectionObject(
            string hostname,
            string username,
            SecureString password)
        {
            ConnectionOptions connectionObject = new ConnectionOptions()
            {
                Timeout = TimeSpan.FromMinutes(5.0)
            };
            // With a user name, explicit credentials are sent. With only a host name, the current
            // identity is used with the same security levels. With neither, the default options
            // apply.
            if (!string.IsNullOrEmpty(username))
            {
                connectionObject.Username = username;
                connectionObject.Password = Marshal.PtrToStringBSTR(Marshal.SecureStringToBSTR(password));
                connectionObject.Authentication = AuthenticationLevel.PacketPrivacy;
                connectionObject.Impersonation = ImpersonationLevel.Impersonate;
            }
            else if (!string.IsNullOrEmpty(hostname))
            {
                connectionObject.Impersonation = ImpersonationLevel.Impersonate;
                connectionObject.Authentication = AuthenticationLevel.PacketPrivacy;
            }
            return connectionObject;
        }

        internal static string EscapeQueryValue(string value)
            => value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");

        private ManagementScope CreateManagementScope(
            string hostname,
            ConnectionOptions connectionOptions)
        {
            // A host name srv gives \\srv\root\WebAdministration, and an empty host name gives the
            // local root\WebAdministration path.
            ManagementScope scope = new ManagementScope(string.Format("{0}{1}", string.IsNullOrEmpty(hostname) ? string.Empty : string.Format("\\\\{0}\\", hostname), WmiWebAdministration), connectionOptions);
            scope.Connect();
            Log.SendMessage(LogLevel.Information, "Connected to IIS server on '{0}'.", string.IsNullOrEmpty(hostname) ? "localhost" : hostname);
            return scope;
        }

        public ManagementScope Scope { get; }
    }
}
