/*
 * Takes a new snapshot of a Hyper-V virtual machine through WMI and can store the snapshot's name
 * in a build variable. Execute runs the base checks, connects, finds the management service and
 * the VM, and then calls CreateVirtualSystemSnapshot with the VM's WMI path. Success comes either
 * from a job that completes (ReturnValue 4096) or from an immediate result (0). In both cases
 * GetSnapshotName then reads a name from the VM's snapshots for the messages and the variable. Any
 * other ReturnValue, a failed job or an exception ends the step with false.
 */
namespace HyperVActions
{
    using System;
    using System.Management;
    using RentaRel.CustomActionApi;

    internal class HyperVCreateSnapshot : HyperVBaseAction
    {
        private const string Property_IsSaveSnapshotName = "IsSaveSnapshotName";
        private const string Property_OutputVariable = "OutputVariable";

        /// <summary>
        /// When true, Execute writes the snapshot name into OutputVariable after success, and
        /// Validate requires that variable name to be set.
        /// </summary>
        public bool IsSaveSnapshotName
        {
            get
            {
                return (bool)GetProperty(Property_IsSaveSnapshotName);
            }
        }

        /// <summary>
        /// Read without expansion, so the variable name is used exactly as stored.
        /// </summary>
        public string OutputVariable
        {
            get
            {
                return GetString(Property_OutputVariable);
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

                ManagementObject virtualSystemManagementService = Utility.GetServiceObject(managementScope, "Msvm_VirtualSystemManagementService");
                if (virtualSystemManagementService == null)
                {
                    SendMessage("Error: Virtual System Management Service object not found.", MessageType.Error);
                    return false;
                }

                ManagementObject hostVm = GetVmManagementObject(managementScope);
                if (hostVm == null)
                {
                    return false;
                }

                // The parameter object comes from the service's method definition; only
                // SourceSystem is filled in, with the VM's WMI path.
                ManagementBaseObject inParams = virtualSystemManagementService.GetMethodParameters("CreateVirtualSystemSnapshot");

                SendMessage(string.Format("Attempting to create a snapshot of Virtual Machine {0}...", VirtualMachineName), MessageType.Progress);
                inParams["SourceSystem"] = hostVm.Path.Path;
                ManagementBaseObject mgmtOutParams = virtualSystemManagementService.InvokeMethod("CreateVirtualSystemSnapshot", inParams, null);

                if ((uint)mgmtOutParams["ReturnValue"] == 4096u)
                {
                    if (Utility.JobCompleted(mgmtOutParams, managementScope))
                    {
                        // The name is read only after the job reports success; an empty result
                        // still counts as success and gives a message naming the VM instead.
                        string snapshotName = GetSnapshotName(hostVm);
                        if (!string.IsNullOrEmpty(snapshotName))
                        {
                            SendMessage(string.Format("Successfully created snapshot '{0}'.", snapshotName), MessageType.Debug);

                            if (IsSaveSnapshotName)
                            {
                                Context.SetVariable(OutputVariable, snapshotName);
                                SendMessage(string.Format("Saved name of new snapshot '{0}' into variable '{1}'.", snapshotName, OutputVariable), MessageType.Progress);
                            }
                        }
                        else
                        {
                            SendMessage(string.Format("Successfully created snapshot for {0}.", VirtualMachineName), MessageType.Debug);
                        }
                    }
                    else
                    {
                        int retValue = 0;
                        string errMessage = string.Empty;
                        // When the job fails, ReturnValue is still 4096 here, so this message
                        // gives the job's own error, not the reason for that code.
                        if (int.TryParse(mgmtOutParams["ReturnValue"].ToString(), out retValue))
                        {
                            errMessage = string.Format("Failed to create snapshot for Virtual Machine - {0}. Error: {1}", VirtualMachineName, Utility.GetJobError(mgmtOutParams, managementScope));
                        }
                        else
                        {
                            errMessage = string.Format("Failed to create snapshot for Virtual Machine - {0}.", VirtualMachineName);
                        }

                        SendMessage(errMessage, MessageType.Error);
                        return false;
                    }
                }
                else if ((uint)mgmtOutParams["ReturnValue"] == 0u)
                {
                    // Same name lookup as in the job branch; here the variable is written without
                    // a progress message.
                    string snapshotName = GetSnapshotName(hostVm);
                    if (!string.IsNullOrEmpty(snapshotName))
                    {
                        SendMessage(string.Format("Successfully created snapshot '{0}'.", snapshotName), MessageType.Debug);

                        if (IsSaveSnapshotName)
                        {
                            Context.SetVariable(OutputVariable, snapshotName);
                        }
                    }
                    else
                    {
                        SendMessage(string.Format("Successfully created snapshot for {0}.", VirtualMachineName), MessageType.Debug);
                    }
                }
                else
                {
                    int retValue = 0;
                    string errMessage = string.Empty;
                    // A parsable code is described by ReturnCode.GetReason; otherwise only the
                    // generic message is sent.
                    if (int.TryParse(mgmtOutParams["ReturnValue"].ToString(), out retValue))
                    {
                        errMessage = string.Format("Failed to create snapshot for Virtual Machine - {0}. Error: {1}", VirtualMachineName, ReturnCode.GetReason(retValue));
                    }
                    else
                    {
                        errMessage = string.Format("Failed to create snapshot for Virtual Machine - {0}.", VirtualMachineName);
                    }

                    SendMessage(errMessage, MessageType.Error);
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                SendMessage(string.Format("Create Snapshot Failed. {0}", exp.Message), MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Adds the output-variable check on top of the shared host, credential and VM checks.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            if (IsSaveSnapshotName)
            {
                if (string.IsNullOrEmpty(GetString(Property_OutputVariable)))
                {
                    SendValidationError("Save Snapshot Name", "You must specify a variable to save the snapshot name into.");
                }
            }
        }

        /// <summary>
        /// Reads ElementName from each snapshot the Msvm_PreviousSettingData association yields and
        /// keeps the last one, the same pick GetMostRecentSnapshot makes; with no snapshots it
        /// returns an empty string, not null.
        /// </summary>
        private static string GetSnapshotName(ManagementObject vm)
        {
            var snapshotName = string.Empty;

            ManagementObjectCollection snapshots = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_PreviousSettingData", null, null, "SettingData", "ManagedElement", false, null);
            foreach (ManagementObject snapshot in snapshots)
            {
                snapshotName = snapshot["ElementName"].ToString();
            }

            return snapshotName;
        }
    }
}
