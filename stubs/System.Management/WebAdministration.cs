// Stand-in for the IIS WMI provider (root\WebAdministration): the methods of Site, ApplicationPool, Application
// and VirtualDirectory that the IIS actions call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal partial class WmiNamespace
    {
        private const uint Started = 1, Stopped = 3;

        /// <summary>The names of the positional arguments of the class methods.</summary>
        private static readonly Dictionary<string, string[]> Parameters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Site.Create", new[] { "Name", "Bindings", "PhysicalPath", "ServerAutoStart" } },
            { "ApplicationPool.Create", new[] { "Name", "AutoStart" } },
            { "Application.Create", new[] { "ApplicationPath", "SiteName", "PhysicalPath" } },
            { "VirtualDirectory.Create", new[] { "VirtualDirectoryPath", "ApplicationPath", "PhysicalPath", "SiteName" } }
        };

        /// <summary>Runtime state of sites and pools by path; the seeded ones are started.</summary>
        private readonly Dictionary<string, uint> _states = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        private object CallWebAdministration(string className, string method, ManagementObject target, Dictionary<string, object> input)
        {
            switch ((className + "." + method).ToLowerInvariant())
            {
                case "site.create":
                    return CreateSite((string)input["Name"], (object[])input["Bindings"], (string)input["PhysicalPath"], (bool)input["ServerAutoStart"]);
                case "applicationpool.create":
                    return CreatePool((string)input["Name"], (bool)input["AutoStart"]);
                case "application.create":
                    return CreateApplication((string)input["SiteName"], (string)input["ApplicationPath"], (string)input["PhysicalPath"]);
                case "virtualdirectory.create":
                    return CreateVirtualDirectory((string)input["SiteName"], (string)input["ApplicationPath"], (string)input["VirtualDirectoryPath"], (string)input["PhysicalPath"]);
                // Start and Stop change the recorded state at once, so GetState here answers only
                // Started or Stopped. It never gives the Starting or Stopping states that the IIS
                // provider can report while a change is under way.
                case "site.start":
                case "applicationpool.start":
                    _states[target.Path.Path] = Started;
                    return null;
                case "site.stop":
                case "applicationpool.stop":
                    _states[target.Path.Path] = Stopped;
                    return null;
                case "applicationpool.recycle":
                    if (State(target) == Stopped)
                        throw new ManagementException(string.Format("The application pool '{0}' is stopped and cannot be recycled.", target.Values["Name"]));
                    return null;
                case "site.getstate":
                case "applicationpool.getstate":
                    return State(target);
            }
            throw new ManagementException(string.Format("Method not found: {0}.{1}", className, method));
        }

        private uint State(ManagementObject target) => _states.TryGetValue(target.Path.Path, out var state) ? state : Started;

        private static ManagementBaseObject New(string className, params object[] propertiesAndValues)
        {
            var instance = new ManagementBaseObject(className);
            for (int n = 0; n < propertiesAndValues.Length; n += 2)
                instance.Values[(string)propertiesAndValues[n]] = propertiesAndValues[n + 1];
            return instance;
        }

        private object CreateSite(string name, object[] bindings, string physicalPath, bool autoStart)
        {
            if (First("Site", "Name", name) != null)
                throw new ManagementException(string.Format("The site '{0}' already exists.", name));
            uint id = OfClass("Site").Select(s => (uint)s.Values["ID"]).DefaultIfEmpty(0u).Max() + 1;
            var path = Add(New("Site", "Name", name, "ID", id, "Bindings", bindings,
                "ApplicationDefaults", New("ApplicationElementDefaults", "ApplicationPool", "", "EnabledProtocols", "http")));
            _states[path] = autoStart ? Started : Stopped;
            CreateApplication(name, "/", physicalPath);
            return null;
        }

        private object CreatePool(string name, bool autoStart)
        {
            if (First("ApplicationPool", "Name", name) != null)
                throw new ManagementException(string.Format("The application pool '{0}' already exists.", name));
            // A new pool gets these fixed values here, whereas IIS fills a new pool from the
            // application pool defaults in the server's configuration.
            var path = Add(New("ApplicationPool", "Name", name, "AutoStart", autoStart, "ManagedPipelineMode", 0, "ManagedRuntimeVersion", "v2.0",
                "Enljfn52GueUgxEkZfi89", false, "ProcessModel", New("ProcessModelSettings", "IdentityType", 2u, "UserName", "", "Password", "")));
            _states[path] = autoStart ? Started : Stopped;
            return null;
        }

        /// <summary>The application gets the site's default pool, else DefaultAppPool, and its root virtual directory.</summary>
        private object CreateApplication(string siteName, string path, string physicalPath)
        {
            var site = First("Site", "Name", siteName) ?? throw new ManagementException(string.Format("The site '{0}' does not exist.", siteName));
            if (First("Application", "SiteName", siteName, "Path", path) != null)
                throw new ManagementException(string.Format("The application '{0}' already exists in site '{1}'.", path, siteName));
            var pool = ((ManagementBaseObject)site.Values["ApplicationDefaults"]).Values["ApplicationPool"] as string;
            Add(New("Application", "SiteName", site.Values["Name"], "Path", path, "ApplicationPool", string.IsNullOrEmpty(pool) ? "DefaultAppPool" : pool,
                "EnabledProtocols", "http", "VirtualDirectoryDefaults", New("VirtualDirectoryElementDefaults", "Path", "", "PhysicalPath", "", "AllowSubDirConfig", true)));
            return CreateVirtualDirectory(siteName, path, "/", physicalPath);
        }

        private object CreateVirtualDirectory(string siteName, string applicationPath, string path, string physicalPath)
        {
            if (First("Site", "Name", siteName) == null)
                throw new ManagementException(string.Format("The site '{0}' does not exist.", siteName));
            if (First("Application", "SiteName", siteName, "Path", applicationPath) == null)
                throw new ManagementException(string.Format("The application '{0}' does not exist in site '{1}'.", applicationPath, siteName));
            if (First("VirtualDirectory", "SiteName", siteName, "ApplicationPath", applicationPath, "Path", path) != null)
                throw new ManagementException(string.Format("The virtual directory '{0}' already exists in application '{1}'.", path, applicationPath));
            Add(New("VirtualDirectory", "SiteName", siteName, "ApplicationPath", applicationPath, "Path", path, "PhysicalPath", physicalPath, "AllowSubDirConfig", true));
            return null;
        }

        /// <summary>A site takes its applications and virtual directories with it, an application its virtual directories.</summary>
        private IEnumerable<ManagementObject> Dependents(ManagementObject stored)
        {
            var site = stored.Values.TryGetValue("SiteName", out var siteName) ? siteName : stored.Values.GetValueOrDefault("Name");
            if (string.Equals(stored.ClassName, "Site", StringComparison.OrdinalIgnoreCase))
                return OfClass("Application").Concat(OfClass("VirtualDirectory")).Where(i => Matches(i, "SiteName", site)).ToList();
            if (string.Equals(stored.ClassName, "Application", StringComparison.OrdinalIgnoreCase))
                return OfClass("VirtualDirectory").Where(i => Matches(i, "SiteName", site) && Matches(i, "ApplicationPath", stored.Values["Path"])).ToList();
            return Enumerable.Empty<ManagementObject>();
        }
    }
}
