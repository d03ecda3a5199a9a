/*
 * Runs the Hyper-V check, create, apply and delete snapshot steps through Build against the local
 * root\virtualization namespace, then reads their results from host variables, the log and
 * ValidationErrors. After WmiServer.Reset, every test expects BuildAgent to be running with one
 * seeded snapshot and TestAgent to be stopped. SetState writes EnabledState directly through WMI,
 * which lets a test put a machine into a state the steps must then handle. Run layers each test's
 * properties over the localhost defaults, while the global-option tests call Build themselves to
 * pick their own host settings.
 */
using System.Linq;
using System.Management;
using Xunit;

namespace RentaRel.Tests
{
    public class HyperVTests
    {
        /// <summary>
        /// These full class names go to InMemoryHost.CreateAction through Build.Run, so they must
        /// match the step classes exactly.
        /// </summary>
        private const string Check = "HyperVActions.HyperVCheckVMState", Create = "HyperVActions.HyperVCreateSnapshot",
            Apply = "HyperVActions.HyperVApplySnapshot", Delete = "HyperVActions.HyperVDeleteSnapshot";
        /// <summary>
        /// This is the snapshot BuildAgent holds after Reset. The apply and delete steps match it
        /// by exact name, and the log lines quote that same name.
        /// </summary>
        private const string SeededSnapshot = "BuildAgent - (12/1/2026 - 9:30:00 AM)";
        /// <summary>
        /// These are the default properties for every step here: localhost with no credentials.
        /// Concat puts them first and Bag assigns in order, so a later property with the same name
        /// replaces its default.
        /// </summary>
        private static readonly (string, object)[] Localhost = { ("UseGlobalHost", false), ("Hostname", "localhost"), ("UseAuthentication", false) };
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own Build
        /// and therefore its own InMemoryHost.
        /// </summary>
        private readonly Build _build = new Build();

        /// <summary>
        /// Runs before every test, so no test sees snapshots or machine states left by another
        /// test.
        /// </summary>
        public HyperVTests() => WmiServer.Reset();

        private bool Run(string action, params (string, object)[] properties) => _build.Run(action, Localhost.Concat(properties).ToArray());

        /// <summary>
        /// Runs the check step with output to the State variable and fail-if-not-found on, asserts
        /// that the step passed, and returns the saved state text.
        /// </summary>
        private string State(string vm)
        {
            Assert.True(Run(Check, ("VirtualMachineName", vm), ("IsOutputToVariable", true), ("OutputVariable", "State"), ("IsFailIfNotFound", true)));
            return _build.Host.Variables["State"];
        }

        /// <summary>
        /// Finds the machine by ElementName and writes EnabledState with Put, without going through
        /// any step. Single throws if zero or several machines match.
        /// </summary>
        private static void SetState(string vm, ushort state)
        {
            var machine = new ManagementObjectSearcher(new ManagementScope(@"root\virtualization"),
                new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + vm + "'")).Get().Cast<ManagementObject>().Single();
            machine["EnabledState"] = state;
            machine.Put();
        }

        [Fact]
        public void CheckStateSavesTheStateText()
        {
            // The lowercase name still resolves to the running BuildAgent.
            Assert.Equal("Running", State("buildagent"));
            Assert.Equal("Stopped", State("TestAgent"));
            Assert.True(_build.Logged("info", "Virtual Machine TestAgent is currently Stopped."));
        }

        [Fact]
        public void MissingMachineWarnsOrFails()
        {
            // With IsFailIfNotFound off, a missing machine only logs a warning and the step
            // passes. With it on, the same lookup logs an error and the step fails.
            Assert.True(Run(Check, ("VirtualMachineName", "Nope"), ("IsOutputToVariable", false), ("IsFailIfNotFound", false)));
            Assert.True(_build.Logged("warning", "Unable to find Virtual Machine 'Nope' on host 'localhost'."));
            Assert.False(Run(Check, ("VirtualMachineName", "Nope"), ("IsOutputToVariable", false), ("IsFailIfNotFound", true)));
            Assert.True(_build.Logged("error", "Unable to find Virtual Machine 'Nope' on host 'localhost'."));
        }

        [Fact]
        public void CreateSnapshotSavesItsNameAndApplyGoesBackToItsState()
        {
            // IsSaveSnapshotName stores the new snapshot's name in Taken. The name starts with the
            // machine name followed by ' - ('.
            Assert.True(Run(Create, ("VirtualMachineName", "TestAgent"), ("IsSaveSnapshotName", true), ("OutputVariable", "Taken")));
            var taken = _build.Host.Variables["Taken"];
            Assert.StartsWith("TestAgent - (", taken);

            // EnabledState 2 makes the check report Running. Applying the snapshot taken while
            // TestAgent was stopped must then bring back Stopped.
            SetState("TestAgent", 2);
            Assert.Equal("Running", State("TestAgent"));

            // %Taken% is expanded from the host variable at run time, so SnapshotName is the exact
            // name the create step saved.
            Assert.True(Run(Apply, ("VirtualMachineName", "TestAgent"), ("IsMostRecentSnapshot", false), ("SnapshotName", "%Taken%")));
            Assert.True(_build.Logged("info", "Successfully applied snapshot '" + taken + "' to Virtual Machine 'TestAgent'."));
            Assert.Equal("Stopped", State("TestAgent"));
        }

        [Fact]
        public void ApplyTakesTheMostRecentOrTheNamedSnapshot()
        {
            // The new snapshot of the running BuildAgent becomes the most recent, so applying the
            // most recent keeps it Running. Applying the seeded snapshot by name then makes it
            // Stopped.
            Assert.True(Run(Create, ("VirtualMachineName", "BuildAgent"), ("IsSaveSnapshotName", false)));
            Assert.True(Run(Apply, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", true)));
            Assert.Equal("Running", State("BuildAgent"));

            Assert.True(Run(Apply, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", false), ("SnapshotName", SeededSnapshot)));
            Assert.Equal("Stopped", State("BuildAgent"));
        }

        [Fact]
        public void DeleteRemovesTheNamedThenTheMostRecentSnapshot()
        {
            // After the seeded snapshot is deleted by name, applying it by name fails with a
            // not-found error that quotes its name.
            Assert.True(Run(Delete, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", false), ("SnapshotName", SeededSnapshot)));
            Assert.True(_build.Logged("info", "Successfully deleted snapshot '" + SeededSnapshot + "' from Virtual Machine 'BuildAgent'."));
            Assert.False(Run(Apply, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", false), ("SnapshotName", SeededSnapshot)));
            Assert.True(_build.Logged("error", "Unable to find snapshot '" + SeededSnapshot + "' for Virtual Machine 'BuildAgent'."));

            // With the seeded snapshot gone, the new snapshot is the only one. Deleting the most
            // recent removes it, and a second delete finds nothing and fails.
            Assert.True(Run(Create, ("VirtualMachineName", "BuildAgent"), ("IsSaveSnapshotName", true), ("OutputVariable", "Taken")));
            Assert.True(Run(Delete, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", true)));
            Assert.True(_build.Logged("info", "Successfully deleted snapshot '" + _build.Host.Variables["Taken"] + "'"));
            Assert.False(Run(Delete, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", true)));
            Assert.True(_build.Logged("error", "Unable to get most recent snapshot for Virtual Machine 'BuildAgent'."));
        }

        [Fact]
        public void AFailedJobFailsTheStep()
        {
            // EnabledState 10 makes the WMI jobs for create and apply fail. Each step must turn
            // the job's error text into a logged error and a failed step.
            SetState("BuildAgent", 10);

            Assert.False(Run(Create, ("VirtualMachineName", "BuildAgent"), ("IsSaveSnapshotName", false)));
            Assert.True(_build.Logged("error", "Failed to create snapshot for Virtual Machine - BuildAgent. Error: The operation cannot be performed while the virtual machine is in its current state."));
            // Apply still finds the most recent snapshot, the seeded one, before its job fails,
            // which is why the error names it.
            Assert.False(Run(Apply, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", true)));
            Assert.True(_build.Logged("error", "Failed to apply snapshot '" + SeededSnapshot + "'."));
        }

        [Fact]
        public void GlobalOptionsAreUsedOnlyWhenAsked()
        {
            // The global options stored under Other / Hyper V Options point at an unreachable
            // host, so any use of them shows up as a connection failure.
            var options = _build.Host.GetOptions("Other", "Hyper V Options");
            options["DefaultHostname"] = "hv-unreachable";
            options["DefaultUsername"] = "admin";
            options["DefaultToken"] = "secret";

            // UseGlobalHost takes DefaultHostname, so the lookup fails with an RPC error instead
            // of a not-found result.
            Assert.False(_build.Run(Check, ("UseGlobalHost", true), ("UseAuthentication", true), ("UseGlobalAuthentication", true),
                ("VirtualMachineName", "BuildAgent"), ("IsOutputToVariable", false), ("IsFailIfNotFound", true)));
            Assert.True(_build.Logged("error", "Failed to find Virtual Machine 'BuildAgent' Error: The RPC server is unavailable."));

            // The step still passes with UseGlobalAuthentication on and the host written as
            // LOCALHOST. The stored admin credentials therefore do not break this connection.
            Assert.True(_build.Run(Check, ("UseGlobalHost", false), ("Hostname", "LOCALHOST"), ("UseAuthentication", true), ("UseGlobalAuthentication", true),
                ("VirtualMachineName", "BuildAgent"), ("IsOutputToVariable", false), ("IsFailIfNotFound", true)));
        }

        [Fact]
        public void ValuesThatExpandToEmptyFailAtRunTime()
        {
            // An empty variable lets the fields pass Validate as non-empty text. They expand to
            // empty only in Execute, so Execute itself must fail the step and log one error per
            // field.
            _build.Host.Variables["Empty"] = "";
            Assert.False(_build.Run(Check, ("UseGlobalHost", false), ("Hostname", "localhost"), ("UseAuthentication", true), ("UseGlobalAuthentication", false),
                ("Username", "%Empty%"), ("Token", "%Empty%"), ("VirtualMachineName", "BuildAgent"), ("IsOutputToVariable", false), ("IsFailIfNotFound", true)));
            Assert.Empty(_build.Host.ValidationErrors);
            Assert.True(_build.Logged("error", "The value provided for username is empty."));
            Assert.True(_build.Logged("error", "The value provided for password is empty."));

            // The same run-time check applies to a snapshot name that expands to empty.
            Assert.False(Run(Apply, ("VirtualMachineName", "BuildAgent"), ("IsMostRecentSnapshot", false), ("SnapshotName", "%Empty%")));
            Assert.True(_build.Logged("error", "The snapshot value provided contains an empty value."));
        }

        [Fact]
        public void ValidateReportsEveryEmptyField()
        {
            // UseGlobalHost without a stored host, credentials without a username or token, an
            // empty machine name, and a specific snapshot without a name each add one error, in
            // this order.
            Assert.False(_build.Run(Apply, ("UseGlobalHost", true), ("UseAuthentication", true), ("UseGlobalAuthentication", false),
                ("VirtualMachineName", ""), ("IsMostRecentSnapshot", false)));
            Assert.Equal(new[]
            {
                "Default Hyper V Server: You must provide the name of a Default Hyper V Server to connect to.",
                "Credentials: To use credentials you must specify a username and a password.",
                "Virtual Machine: You must provide the name of a virtual machine.",
                "Specific Snapshot: To apply a specific snapshot you must provide the name of a snapshot to restore."
            }, _build.Host.ValidationErrors);
            // Contains with an empty string matches any text, so this asserts that no error line
            // was logged at all: the step stopped at Validate.
            Assert.False(_build.Logged("error", ""));

            // IsSaveSnapshotName with an empty OutputVariable is also caught by Validate. Contains
            // is needed because ValidationErrors still holds the four earlier entries.
            Assert.False(Run(Create, ("VirtualMachineName", "BuildAgent"), ("IsSaveSnapshotName", true), ("OutputVariable", "")));
            Assert.Contains("Save Snapshot Name: You must specify a variable to save the snapshot name into.", _build.Host.ValidationErrors);
        }
    }
}
