/*
 * Restores a Hyper-V virtual machine to one of its snapshots through WMI, using either the
 * snapshot GetMostRecentSnapshot returns or one chosen by name. Execute first runs the base checks
 * for host, credentials and VM name. It then connects, finds the management service and the VM,
 * resolves the snapshot, and calls ApplyVirtualSystemSnapshot with the WMI paths of both. A
 * ReturnValue of 4096 is settled by Utility.JobCompleted and 0 counts as done, while any other
 * value or an exception fails the step with a message. Validate makes the matching design-time
 * check that a name is given when the most recent snapshot is not wanted.
 */
namespace HyperVActions
{
    using System;
    using System.Management;
    using RentaRel.CustomActionApi;

    internal class HyperVApplySnapshot : HyperVBaseAction
    {
        private const string Property_IsMostRecentSnapshot = "IsMostRecentSnapshot";
        private const string Property_SnapshotName = "SnapshotName";

        /// <summary>
        /// Picks which lookup path Execute and Validate take; when true, SnapshotName is never
        /// read.
        /// </summary>
        public bool IsMostRecentSnapshot
        {
            get
            {
                return (bool)GetProperty(Property_IsMostRecentSnapshot);
            }
        }

        /// <summary>
        /// Expanded on every read, so Execute tests the expanded text while Validate tests the raw
        /// stored string; an entry whose expansion is empty passes Validate but fails Execute.
        /// </summary>
        public string SnapshotName
        {
            get
            {
                return ExpandProperty(Property_SnapshotName);
            }
        }

        public override bool Execute()
        {
            string snapshotName = string.Empty;

            if (!base.Execute())
            {
                return false;
            }

            // A missing name is rejected here, before any WMI connection is opened.
            if (!IsMostRecentSnapshot)
            {
                if (string.IsNullOrEmpty(SnapshotName))
                {
                    SendMessage("The snapshot value provided contains an empty value.", MessageType.Error);
                    return false;
                }
            }

            try
            {
                // Get management scope
                ManagementScope scope = GetManagementScope();
                if (scope == null)
                {
                    SendMessage("Error: Failed to get management scope.", MessageType.Error);
                    return false;
                }

                // Get virtual system management object
                ManagementObject virtualSystemManagementService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
                if (virtualSystemManagementService == null)
                {
                    SendMessage("Error: Virtual System Management Service object not found.", MessageType.Error);
                    return false;
                }

                // Get invoke method parameters
                ManagementBaseObject inParams = virtualSystemManagementService.GetMethodParameters("ApplyVirtualSystemSnapshot");

                // Get host vm
                ManagementObject hostVm = GetVmManagementObject(scope);
                if (hostVm == null)
                {
                    return false;
                }

                // Check to see if snapshot exists
                ManagementObject snapshot = null;
                // Here the name shown in messages is the snapshot's own ElementName, but in the
                // other branch it is the text entered; because GetSpecifiedSnapshot ignores case,
                // an entry "before update" is reported as typed even when the snapshot is named
                // "Before Update".
                if (IsMostRecentSnapshot)
                {
                    snapshot = GetMostRecentSnapshot(hostVm);
                    if (snapshot == null)
                    {
                        SendMessage(string.Format("Unable to get most recent snapshot for Virtual Machine '{0}'.", VirtualMachineName), MessageType.Error);
                        return false;
                    }

                    snapshotName = snapshot["ElementName"].ToString();
                }
                else
                {
                    snapshot = GetSpecifiedSnapshot(hostVm, SnapshotName);
                    if (snapshot == null)
                    {
                        SendMessage(string.Format("Unable to find snapshot '{0}' for Virtual Machine '{1}'.", SnapshotName, VirtualMachineName), MessageType.Error);
                        return false;
                    }

                    snapshotName = SnapshotName;
                }

                // Call ApplyVirtualSystemSnapshot to apply snapshot
                SendMessage(string.Format("Attempting to apply snapshot '{0}' to Virtual Machine '{1}'...", snapshotName, VirtualMachineName), MessageType.Progress);
                // Both arguments are WMI object paths, not names: the snapshot setting data to
                // restore and the VM it belongs to.
                inParams["SnapshotSettingData"] = snapshot.Path.Path;
                inParams["ComputerSystem"] = hostVm.Path.Path;
                ManagementBaseObject mgmtOutParams = virtualSystemManagementService.InvokeMethod("ApplyVirtualSystemSnapshot", inParams, null);

                // 4096 means the work continues as a job whose outcome Utility.JobCompleted
                // reports, 0 means it finished at once, and anything else is treated as an error
                // code.
                if ((uint)mgmtOutParams["ReturnValue"] == 4096u)
                {
                    if (Utility.JobCompleted(mgmtOutParams, scope))
                    {
                        SendMessage(string.Format("Successfully applied snapshot '{0}' to Virtual Machine '{1}'.", snapshotName, VirtualMachineName), MessageType.Debug);
                    }
                    else
                    {
                        SendMessage(string.Format("Failed to apply snapshot '{0}'.", snapshotName), MessageType.Error);
                        return false;
                    }
                }
                else if ((uint)mgmtOutParams["ReturnValue"] == 0u)
                {
                    SendMessage(string.Format("Successfully applied snapshot '{0}' to Virtual Machine '{1}'.", snapshotName, VirtualMachineName), MessageType.Debug);
                }
                else
                {
                    int retValue = 0;
                    string errMessage = string.Empty;
                    // The code is parsed to int so ReturnCode.GetReason can describe it; if
                    // parsing fails, only the generic text is sent.
                    if (int.TryParse(mgmtOutParams["ReturnValue"].ToString(), out retValue))
                    {
                        errMessage = string.Format("Failed to apply snapshot '{0}' to Virtual Machine '{1}'. Error: {2}", snapshotName, VirtualMachineName, ReturnCode.GetReason(retValue));
                    }
                    else
                    {
                        errMessage = string.Format("Failed to apply snapshot '{0}' to Virtual Machine '{1}'.", snapshotName, VirtualMachineName);
                    }

                    SendMessage(errMessage, MessageType.Error);
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                // WMI errors and failures of the ReturnValue casts above all end here, so Execute
                // reports false instead of throwing.
                SendMessage(string.Format("Apply Snapshot Failed. {0}", exp.Message), MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Runs the shared host, credential and VM checks first, then adds the snapshot name check;
        /// problems are reported through SendValidationError, not returned.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            if (!IsMostRecentSnapshot)
            {
                var snapshotName = GetString(Property_SnapshotName);
                if (string.IsNullOrEmpty(snapshotName))
                {
                    SendValidationError("Specific Snapshot", "To apply a specific snapshot you must provide the name of a snapshot to restore.");
                }
            }
        }
    }
}
