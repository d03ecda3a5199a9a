namespace HyperVActions
{
    using System;
    using System.Management;
    using System.Threading;

    /// <summary>
    /// WMI lookups shared by the Hyper V steps.
    /// </summary>
    internal static class Utility
    {
        // Msvm_ConcreteJob.JobState values.
        private const ushort JobStateStarting = 3;
        private const ushort JobStateRunning = 4;
        private const ushort JobStateCompleted = 7;

        /// <summary>
        /// Returns the Msvm_ComputerSystem whose ElementName is vmName, ignoring case, or null when there is none.
        /// </summary>
        public static ManagementObject GetTargetComputer(string vmName, ManagementScope scope)
        {
            var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_ComputerSystem"));
            foreach (ManagementObject computer in searcher.Get())
            {
                if (computer["ElementName"] != null && string.Equals(computer["ElementName"].ToString(), vmName, StringComparison.OrdinalIgnoreCase))
                {
                    return computer;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the instance of the named service class, or null when the host has none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + serviceName));
            foreach (ManagementObject service in searcher.Get())
            {
                return service;
            }

            return null;
        }

        /// <summary>
        /// Follows the Job path in the out parameters and waits while the job is starting or running. True when it completed.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            var job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
            job.Get();
            while ((ushort)job["JobState"] == JobStateStarting || (ushort)job["JobState"] == JobStateRunning)
            {
                Thread.Sleep(1000);
                job.Get();
            }

            return (ushort)job["JobState"] == JobStateCompleted;
        }

        /// <summary>
        /// The ErrorDescription of the job that the Job path in the out parameters names.
        /// </summary>
        public static string GetJobError(ManagementBaseObject outParams, ManagementScope scope)
        {
            var job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
            job.Get();
            return (string)job["ErrorDescription"];
        }
    }
}
