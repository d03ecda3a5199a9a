/*
 * Supplies the connection settings and shared Hyper-V WMI helpers that the snapshot and state
 * actions build on. The UseGlobal flags choose whether host and credentials come from the
 * product-wide Hyper V Options or from the action's own properties, and each string getter
 * re-reads and expands its value on every access. Execute checks those expanded values at run
 * time, while Validate checks the raw stored strings; subclasses call both first and then add
 * their own checks. GetManagementScope opens the connection and GetVmManagementObject finds the
 * VM. The static helpers translate state codes and find a VM's snapshots.
 */
namespace HyperVActions
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Management;
    using RentaRel.CustomActionApi;

    public abstract class HyperVBaseAction : StandardAction
    {
        // Stored on the Product
        protected const string Options_Category = "Other";
        protected const string Options_Name = "Hyper V Options";
        protected const string Options_Property_DefaultHostname = "DefaultHostname";
        protected const string Options_Property_DefaultUsername = "DefaultUsername";
        /// <summary>
        /// Password reads this key and decrypts its value, so the option holds encrypted text.
        /// </summary>
        protected const string Options_Property_DefaultPassword = "DefaultToken";

        // Stored in the Build
        protected const string Property_UseGlobalHost = "UseGlobalHost";
        protected const string Property_UseAuthentication = "UseAuthentication";
        protected const string Property_UseGlobalAuthentication = "UseGlobalAuthentication";
        protected const string Property_Hostname = "Hostname";
        protected const string Property_Username = "Username";
        protected const string Property_Password = "Token";
        protected const string Property_VirtualMachineName = "VirtualMachineName";

        /// <summary>
        /// The three flags are unboxed straight from the stored properties, so each property has to
        /// hold a bool.
        /// </summary>
        protected bool UseGlobalHost
        {
            get
            {
                return (bool)GetProperty(Property_UseGlobalHost);
            }
        }

        protected bool UseAuthentication
        {
            get
            {
                return (bool)GetProperty(Property_UseAuthentication);
            }
        }

        protected bool UseGlobalAuthentication
        {
            get
            {
                return (bool)GetProperty(Property_UseGlobalAuthentication);
            }
        }

        protected string Hostname
        {
            get
            {
                // Uses the product option when UseGlobalHost is set and the action's own Hostname
                // otherwise; expansion runs only on non-empty text, so null or empty is returned
                // unchanged.
                var value = UseGlobalHost ? GetOptionString(Options_Category, Options_Name, Options_Property_DefaultHostname) : GetString(Property_Hostname);
                if (!string.IsNullOrEmpty(value))
                {
                    value = ExpandExpression(value);
                }

                return value;
            }
        }

        protected string Username
        {
            get
            {
                // Username and Password both follow UseGlobalAuthentication, so the two always
                // come from the same source.
                var value = UseGlobalAuthentication ? GetOptionString(Options_Category, Options_Name, Options_Property_DefaultUsername) : GetString(Property_Username);
                if (!string.IsNullOrEmpty(value))
                {
                    value = ExpandExpression(value);
                }

                return value;
            }
        }

        protected string Password
        {
            get
            {
                var value = UseGlobalAuthentication ? GetOptionString(Options_Category, Options_Name, Options_Property_DefaultPassword) : GetString(Property_Password);
                if (!string.IsNullOrEmpty(value))
                {
                    // Decryption runs before expansion, so expressions are expanded in the
                    // decrypted text rather than in the stored value; an empty stored value skips
                    // both steps.
                    value = Context.DecryptString(value);
                    value = ExpandExpression(value);
                }

                return value;
            }
        }

        protected string VirtualMachineName
        {
            get
            {
                // Unlike the host and credentials, the VM name has no global default and comes
                // only from the action.
                var value = GetString(Property_VirtualMachineName);
                if (!string.IsNullOrEmpty(value))
                {
                    value = ExpandExpression(value);
                }

                return value;
            }
        }

        public override bool Execute()
        {
            // These checks test text after expansion. An empty host or VM name stops the method at
            // once, while a missing username and a missing password are both reported before
            // returning false.
            if (string.IsNullOrEmpty(Hostname))
            {
                SendMessage("The value for Hyper V Server contains an empty value,", MessageType.Error);
                return false;
            }

            // Credentials are required only when UseAuthentication is set, whichever source they
            // come from.
            if (UseAuthentication)
            {
                if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    if (string.IsNullOrEmpty(Username))
                    {
                        SendMessage("The value provided for username is empty.", MessageType.Error);
                    }

                    if (string.IsNullOrEmpty(Password))
                    {
                        SendMessage("The value provided for password is empty.", MessageType.Error);
                    }

                    return false;
                }
            }

            if (string.IsNullOrEmpty(VirtualMachineName))
            {
                SendMessage("The value for Virtual Machine Name contains an empty value.", MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Design-time counterpart of Execute: it reads the raw stored strings without expansion or
        /// decryption, and reports every problem it finds instead of stopping at the first.
        /// </summary>
        public override void Validate()
        {
            if (UseGlobalHost)
            {
                var globalHost = GetOptionString(Options_Category, Options_Name, Options_Property_DefaultHostname);
                if (string.IsNullOrEmpty(globalHost))
                {
                    SendValidationError("Default Hyper V Server", "You must provide the name of a Default Hyper V Server to connect to.");
                }
            }
            else
            {
                string host = GetString(Property_Hostname);
                if (string.IsNullOrEmpty(host))
                {
                    SendValidationError("Hyper V Server", "You must provide the name of a Hyper V Server to connect to.");
                }
            }

            if (UseAuthentication)
            {
                if (UseGlobalAuthentication)
                {
                    var username = GetOptionString(Options_Category, Options_Name, Options_Property_DefaultUsername);
                    var password = GetOptionString(Options_Category, Options_Name, Options_Property_DefaultPassword);
                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        SendValidationError("Credentials", "You use default credentials you must specify a username and password in the Hyper V Options.");
                    }
                }
                else
                {
                    var username = GetString(Property_Username);
                    var password = GetString(Property_Password);

                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        SendValidationError("Credentials", "To use credentials you must specify a username and a password.");
                    }
                }
            }

            string virtualMachineName = GetString(Property_VirtualMachineName);
            if (string.IsNullOrEmpty(virtualMachineName))
            {
                SendValidationError("Virtual Machine", "You must provide the name of a virtual machine.");
            }
        }

        protected ManagementScope GetManagementScope()
        {
            bool useLocalHost = false;
            ManagementScope scope = null;

            // The match is case-insensitive against both "localhost" and this machine's name, so
            // Hostname "LOCALHOST" or the local name in any case sets useLocalHost to true.
            if (string.Compare(Hostname, "localhost", true) == 0)
            {
                useLocalHost = true;
            }
            else if (string.Compare(Hostname, Environment.MachineName, true) == 0)
            {
                useLocalHost = true;
            }

            // Credentials are attached only for remote hosts, because WMI refuses user credentials
            // on local connections; without them the connection runs as the current account.
            if (UseAuthentication && !useLocalHost)
            {
                var options = new ConnectionOptions();
                options.Username = Username;
                options.Password = Password;

                // Targets the root\virtualization namespace on the named host; Hostname hv01, for
                // example, gives \\hv01\root\virtualization.
                scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization", Hostname), options);
            }
            else
            {
                scope = new ManagementScope(string.Format(@"\\{0}\root\virtualization", Hostname));
            }

            return scope;
        }

        protected ManagementObject GetVmManagementObject(ManagementScope scope)
        {
            ManagementObject vmManagementObject = null;

            try
            {
                // A throwing lookup and a null result both leave vmManagementObject null, and
                // after a throw both messages are sent; callers only test for null because the
                // error has already been reported.
                vmManagementObject = Utility.GetTargetComputer(VirtualMachineName, scope);
            }
            catch (Exception exp)
            {
                SendMessage(string.Format("Could not find Virtual Machine {0} on Hyper V Server {1}. Error: {2}", VirtualMachineName, Hostname, exp.Message), MessageType.Error);
            }

            if (vmManagementObject == null)
            {
                SendMessage(string.Format("Could not find Virtual Machine: {0} on Hyper V Server: {1}.", VirtualMachineName, Hostname), MessageType.Error);
            }

            return vmManagementObject;
        }

        /// <summary>
        /// Turns an EnabledState value into display text: 2 gives "Running" and 32768 gives
        /// "Paused", while any unlisted code such as 1 gives "Unknown (State Id: 1)".
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Cannot reduce much more difficult to read if reduced any further.")]
        protected static string GetMachineState(int machineStateId)
        {
            string vmState = string.Empty;

            /*
            Other   1   The enabled or disabled status cannot be determined. The enabled or disabled status may be one of the following: Enabling, Disabling, Shutting Down, Starting, Logging Off, Logging On, or Rebooting.
            Enabled 2   The element is enabled.
            Disabled    3   The element is disabled.
            Shutting Down   4   The element is currently transitioning from an enabled state to a disabled state.
            Not Applicable  5   The element does not support being enabled or disabled.
            Enabled but Offline 6   The element might be completing commands, but it will not accept any new commands.
            In Test 7   The element is in a test state.
            Deferred    8   The element might be completing commands, put will not accept any new commands.
            Quiesce 9   The element is enabled, but in a restricted mode.
            Starting    10  The element is currently transitioning from a disabled state to an enabled state.
            DMTF Reserved   11..32767   Reserved for future standardization by the DMTF.
            Vendor Reserved 32768..65535    Reserved for vendor-specific usage, as defined by the vendor.
            */

            switch (machineStateId)
            {
                case 2:
                    vmState = "Running";
                    break;
                case 3:
                    vmState = "Stopped";
                    break;
                case 4:
                    vmState = "Shutting Down";
                    break;
                case 6:
                    vmState = "Running Offline";
                    break;
                case 7:
                    vmState = "In Test";
                    break;
                case 8:
                    vmState = "Deferred";
                    break;
                case 9:
                    vmState = "Quiesce";
                    break;
                case 10:
                    vmState = "Starting";
                    break;
                case 32768:
                    vmState = "Paused";
                    break;
                case 32769:
                    vmState = "Suspended";
                    break;
                default:
                    vmState = string.Format("Unknown (State Id: {0})", machineStateId);
                    break;
            }

            return vmState;
        }

        protected static ManagementObject GetMostRecentSnapshot(ManagementObject vm)
        {
            ManagementObject latestSnapshot = null;

            // Follows the Msvm_PreviousSettingData association from the VM to its snapshot setting
            // data and keeps the last object the enumeration yields; with no snapshots the loop
            // never runs and null is returned.
            ManagementObjectCollection snapshots = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_PreviousSettingData", null, null, "SettingData", "ManagedElement", false, null);
            foreach (ManagementObject snapshot in snapshots)
            {
                latestSnapshot = snapshot;
            }

            return latestSnapshot;
        }

        protected static ManagementObject GetSpecifiedSnapshot(ManagementObject vm, string snapshotName)
        {
            ManagementObject snapshot = null;

            // Follows every association to Msvm_VirtualSystemsettingData, not only the snapshot
            // one, and compares ElementName with ToLower on both sides. The first match wins, so
            // "Baseline" finds "baseline". snapshotName must not be null because ToLower is called
            // on it; callers check it first.
            ManagementObjectCollection allSnapshots = vm.GetRelated("Msvm_VirtualSystemsettingData");
            foreach (ManagementObject wmiSnapshot in allSnapshots)
            {
                if (string.Equals(snapshotName.ToLower(), wmiSnapshot["ElementName"].ToString().ToLower()))
                {
                    snapshot = wmiSnapshot;
                    break;
                }
            }

            return snapshot;
        }
    }
}
