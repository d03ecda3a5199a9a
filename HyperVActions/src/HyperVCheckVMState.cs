/*
 * Reports the current state of one Hyper-V virtual machine and can store that state as text in a
 * build variable. Execute runs the base checks, queries every Msvm_ComputerSystem on the host, and
 * hands the results to GetVmDetails. GetVmDetails finds the VM by name, logs its state and calls
 * SaveStateToVariable. IsFailIfNotFound decides whether a missing VM fails the step or only
 * produces a warning.
 */
namespace HyperVActions
{
    using System;
    using System.Management;
    using RentaRel.CustomActionApi;

    public class HyperVCheckVMState : HyperVBaseAction
    {
        private const string Property_IsOutputToVariable = "IsOutputToVariable";
        private const string Property_OutputVariable = "OutputVariable";
        private const string Property_IsFailIfNotFound = "IsFailIfNotFound";

        private bool IsOutputToVariable
        {
            get
            {
                return (bool)GetProperty(Property_IsOutputToVariable);
            }
        }

        private string OutputVariable
        {
            get
            {
                return GetString(Property_OutputVariable);
            }
        }

        private bool IsFailIfNotFound
        {
            get
            {
                return (bool)GetProperty(Property_IsFailIfNotFound);
            }
        }

        public override bool Execute()
        {
            if (!base.Execute())
            {
                return false;
            }

            try
            {
                ManagementScope managementScope = GetManagementScope();
                if (managementScope == null)
                {
                    SendMessage("Error: Failed to get management scope.", MessageType.Error);
                    return false;
                }

                // Fetches all computer systems and filters by name in code, so the WQL text holds
                // no user input.
                var objectQuery = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem");
                var managementObjectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);

                ManagementObjectCollection vmCollection = null;
                // A failed query gets its own message naming the VM, separate from the outer
                // catch.
                try
                {
                    vmCollection = managementObjectSearcher.Get();
                }
                catch (Exception exp)
                {
                    SendMessage(string.Format("Failed to find Virtual Machine '{0}' Error: {1}", VirtualMachineName, exp.Message), MessageType.Error);
                    return false;
                }

                // A null collection skips the name search, and the step succeeds without a state
                // message.
                if (vmCollection != null)
                {
                    if (!GetVmDetails(vmCollection))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                SendMessage(string.Format("Check VM State Failed. {0}", exp.Message), MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// The output-variable name is checked only when output is requested.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            if (IsOutputToVariable)
            {
                if (string.IsNullOrEmpty(GetString(Property_OutputVariable)))
                {
                    SendValidationError("Output State To Variable", "You must specify the name of the variable to save the state into.");
                }
            }
        }

        private bool GetVmDetails(ManagementObjectCollection vmCollection)
        {
            bool successful = false;
            string vmConsoleOut = string.Empty;
            int currentState = 0;

            // Names are compared after ToLower, and the first VM whose EnabledState parses as an
            // int is used; a match whose state is missing or unparsable is passed over and the
            // search goes on.
            foreach (ManagementObject managementObject in vmCollection)
            {
                if (managementObject["ElementName"] != null)
                {
                    if (string.Equals(VirtualMachineName.ToLower(), managementObject["ElementName"].ToString().ToLower()))
                    {
                        if (managementObject["ElementName"] != null && managementObject["EnabledState"] != null)
                        {
                            if (int.TryParse(managementObject["EnabledState"].ToString(), out currentState))
                            {
                                vmConsoleOut = string.Format("Virtual Machine {0} is currently {1}.", managementObject["ElementName"].ToString(), GetMachineState(currentState));

                                // The variable gets the text from GetMachineState, for example
                                // "Stopped" for state 3, not the number.
                                SaveStateToVariable(currentState);

                                SendMessage(vmConsoleOut, MessageType.Debug);

                                successful = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Without a usable match, false is returned only when IsFailIfNotFound is set;
            // otherwise a warning is sent and the step still succeeds.
            if (!successful)
            {
                if (IsFailIfNotFound)
                {
                    SendMessage(string.Format("Unable to find Virtual Machine '{0}' on host '{1}'.", VirtualMachineName, Hostname), MessageType.Error);
                    return false;
                }
                else
                {
                    SendMessage(string.Format("Unable to find Virtual Machine '{0}' on host '{1}'.", VirtualMachineName, Hostname), MessageType.Warning);
                }
            }

            return true;
        }

        private void SaveStateToVariable(int machineState)
        {
            // Runs only when output is requested; an empty variable name gives a warning rather
            // than a failure, and Validate flags the same case at design time.
            if (IsOutputToVariable)
            {
                if (!string.IsNullOrEmpty(OutputVariable))
                {
                    Context.SetVariable(OutputVariable, GetMachineState(machineState));
                    SendMessage(string.Format("Saved the state of virtual machine '{0}' into variable '{1}'.", VirtualMachineName, OutputVariable), MessageType.Progress);
                }
                else
                {
                    SendMessage("No variable has been specified for the output of the Virtual Machine state.", MessageType.Warning);
                }
            }
        }
    }
}
