// Stand-in for the Hyper-V WMI provider (root\virtualization): virtual machines, their snapshots and the
// snapshot methods of Msvm_VirtualSystemManagementService, each answered with a finished Msvm_ConcreteJob.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Management
{
    internal partial class WmiNamespace
    {
        private const uint JobStarted = 4096, InvalidParameter = 32773;
        private const ushort SnapshotSetting = 5, JobCompleted = 7, JobException = 10;
        private const string Settings = "Msvm_VirtualSystemSettingData";

        private object CallVirtualization(string className, string method, Dictionary<string, object> input, ManagementBaseObject output)
        {
            if (!string.Equals(className, "Msvm_VirtualSystemManagementService", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException(string.Format("Method not found: {0}.{1}", className, method));
            ManagementObject vm, snapshot = Resolve(input, "SnapshotSettingData");
            switch (method.ToLowerInvariant())
            {
                case "createvirtualsystemsnapshot":
                    vm = Resolve(input, "SourceSystem");
                    if (vm == null)
                        return InvalidParameter;
                    var taken = New(Settings, "InstanceID", "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant(), "SystemName", vm.Values["Name"],
                        "SettingType", SnapshotSetting, "EnabledState", vm.Values["EnabledState"],
                        "ElementName", string.Format(CultureInfo.InvariantCulture, "{0} - ({1:M/d/yyyy - h:mm:ss tt})", vm.Values["ElementName"], DateTime.Now));
                    return Job(vm, output, () => Add(taken));
                case "applyvirtualsystemsnapshot":
                    vm = Resolve(input, "ComputerSystem");
                    if (vm == null || snapshot == null || !Matches(snapshot, "SystemName", vm.Values["Name"]))
                        return InvalidParameter;
                    // Applying restores only EnabledState from the snapshot, while the real
                    // provider brings back the machine's whole saved configuration and state.
                    return Job(vm, output, () => vm.Values["EnabledState"] = snapshot.Values["EnabledState"]);
                case "removevirtualsystemsnapshot":
                    vm = snapshot == null ? null : First("Msvm_ComputerSystem", "Name", (string)snapshot.Values["SystemName"]);
                    if (vm == null)
                        return InvalidParameter;
                    return Job(vm, output, () => _instances.Remove(snapshot));
            }
            throw new ManagementException(string.Format("Method not found: {0}.{1}", className, method));
        }

        /// <summary>The instance that a path argument names, or null; a snapshot argument must name a snapshot.</summary>
        private ManagementObject Resolve(Dictionary<string, object> input, string name)
        {
            var found = input.TryGetValue(name, out var path) && path is string text ? Find(text) : null;
            return name == "SnapshotSettingData" && found != null && !Matches(found, "SettingType", (long)SnapshotSetting) ? null : found;
        }

        /// <summary>
        /// The work is done at once unless the machine is between states (starting, stopping...), where the job
        /// fails as the host refuses it.
        /// </summary>
        private uint Job(ManagementObject vm, ManagementBaseObject output, Action work)
        {
            int state = Convert.ToInt32(vm.Values["EnabledState"]);
            bool allowed = state == 2 || state == 3 || state == 32768 || state == 32769;
            if (allowed)
                work();
            output.Values["Job"] = Add(New("Msvm_ConcreteJob", "InstanceID", Guid.NewGuid().ToString().ToUpperInvariant(),
                "JobState", allowed ? JobCompleted : JobException,
                "ErrorDescription", allowed ? "" : "The operation cannot be performed while the virtual machine is in its current state."));
            return JobStarted;
        }

        /// <summary>A machine's settings in the order they were made; through Msvm_PreviousSettingData only its snapshots.</summary>
        private IEnumerable<ManagementObject> RelatedTo(ManagementObject source, string relatedClass, string relationshipClass)
        {
            // Only Msvm_VirtualSystemSettingData is reachable here, and only from a source with a
            // Name. Any other related class gives an empty collection, whereas the real provider
            // returns whatever instances the association links.
            if (!string.Equals(relatedClass, Settings, StringComparison.OrdinalIgnoreCase) || !source.Values.ContainsKey("Name"))
                return Enumerable.Empty<ManagementObject>();
            bool snapshotsOnly = string.Equals(relationshipClass, "Msvm_PreviousSettingData", StringComparison.OrdinalIgnoreCase);
            return OfClass(Settings).Where(s => Matches(s, "SystemName", source.Values["Name"]) && (!snapshotsOnly || Matches(s, "SettingType", (long)SnapshotSetting)));
        }
    }
}
