/*
 * Wraps one IIS application instance from the WebAdministration WMI namespace and exposes its
 * settings as properties that read and write the wrapped object. The static Find, Enumerate and
 * Create methods query or create instances through a Connection's scope and return wrappers, and
 * Create calls the WMI class method and then looks the new instance up with Find. Setters change
 * only the local object, so CommitChanges must follow before IIS sees an edit. Each wrapper owns
 * its WMI object until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    internal class Application : IDisposable
    {
        private ManagementObject _applicationObject;
        private VirtualDirectoryDefaults _cachedVirtualDirectoryDefaults;
        private bool _disposed;

        /// <summary>
        /// Private, so instances come only from Find, Enumerate or Create, each of which passes an
        /// object returned by a WMI query.
        /// </summary>
        private Application(ManagementObject applicationObject)
        {
            this._applicationObject = applicationObject;
        }

        public ManagementObject ApplicationObject => this._applicationObject;

        public VirtualDirectoryDefaults VirtualDirectoryDefaults
        {
            get
            {
                // Built from the embedded VirtualDirectoryDefaults value on first read and kept,
                // so later reads return the same wrapper without reading the WMI object again.
                return this._cachedVirtualDirectoryDefaults ?? (this._cachedVirtualDirectoryDefaults = new VirtualDirectoryDefaults((ManagementBaseObject)this._applicationObject.GetPropertyValue(nameof(VirtualDirectoryDefaults))));
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. The WMI object is disposed only on the explicit Dispose
        /// path, and the field is then cleared so the object is not disposed twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing && this._applicationObject != null)
            {
                this._applicationObject.Dispose();
                this._applicationObject = null;
            }
            this._disposed = true;
        }

        public string ApplicationPool
        {
            get => this._applicationObject.GetPropertyValue(nameof(ApplicationPool)) as string;
            set => this._applicationObject.SetPropertyValue(nameof(ApplicationPool), value);
        }

        public string EnabledProtocols
        {
            get => this._applicationObject.GetPropertyValue(nameof(EnabledProtocols)) as string;
            set => this._applicationObject.SetPropertyValue(nameof(EnabledProtocols), value);
        }

        public string Path => this._applicationObject.GetPropertyValue(nameof(Path)) as string;

        public string SiteName => this._applicationObject.GetPropertyValue(nameof(SiteName)) as string;

        /// <summary>
        /// Put writes the locally set property values back to IIS; without it, changes made through
        /// the setters are lost.
        /// </summary>
        public void CommitChanges() => this._applicationObject.Put();

        public void Delete() => this._applicationObject.Delete();

        public static IEnumerable<Application> Enumerate(Connection connection, string siteName)
        {
            // Get runs the query immediately, while Cast and Select are deferred, so every pass
            // over the result builds new Application wrappers that the caller must dispose. The
            // site name is escaped before it is placed between single quotes.
            IEnumerable<ManagementObject> source = new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", "Application", "SiteName", Connection.EscapeQueryValue(siteName)))).Get().Cast<ManagementObject>();
            return source.Select(applicationObject => new Application(applicationObject));
        }

        public static Application Find(Connection connection, string siteName, string path)
        {
            // Only the first match is wrapped and returned. If the query yields nothing, the loop
            // ends and a ManagementException naming the path and site is thrown.
            foreach (ManagementObject applicationObject in new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}' AND {3} = '{4}'", nameof(Application), "SiteName", Connection.EscapeQueryValue(siteName), nameof(Path), Connection.EscapeQueryValue(path)))).Get().Cast<ManagementObject>())
                return new Application(applicationObject);
            throw new ManagementException(string.Format("The application with path '{0}' that belongs to site '{1}' does not exist on the connected IIS service.", path, siteName));
        }

        public static Application Create(
            Connection connection,
            string siteName,
            string applicationPath,
            string physicalPath)
        {
            // The WMI class method takes its arguments in the order path, site, physical path,
            // which differs from this method's parameter order. Its return value is not used.
            new ManagementClass(connection.Scope, new ManagementPath(nameof(Application)), new ObjectGetOptions()).InvokeMethod("Create", new object[]
            {
                applicationPath,
                siteName,
                physicalPath
            });
            // The new application is fetched again by site and path; if it cannot be found, Find
            // throws.
            return Application.Find(connection, siteName, applicationPath);
        }
    }
}
