/*
 * Finds, lists and creates IIS virtual directories over the Connection's scope, wrapping each
 * returned ManagementObject so callers read or set its properties locally, push them with
 * CommitChanges or remove the entry with Delete. Create invokes the class's static Create method
 * and then runs Find, which turns a missing result into a ManagementException. Every string placed
 * into a query passes through Connection.EscapeQueryValue first, so a site name such as a'b is
 * sent as a\'b.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Wraps one WMI VirtualDirectory instance; changes are saved only by CommitChanges.
    /// </summary>
    internal class VirtualDirectory : IDisposable
    {
        private ManagementObject _virtualDirectoryObject;
        private bool _disposed;

        /// <summary>
        /// Private, so wrappers are only built from query results in Find and Enumerate.
        /// </summary>
        private VirtualDirectory(ManagementObject virtualDirectoryObject)
        {
            this._virtualDirectoryObject = virtualDirectoryObject;
        }

        public ManagementObject VirtualDirectoryObject => this._virtualDirectoryObject;

        public bool AllowSubDirConfig
        {
            // The unboxing cast throws if the server returns no value for this property.
            get => (bool)this._virtualDirectoryObject.GetPropertyValue(nameof(AllowSubDirConfig));
            set => this._virtualDirectoryObject.SetPropertyValue(nameof(AllowSubDirConfig), value);
        }

        public string ApplicationPath => this._virtualDirectoryObject.GetPropertyValue(nameof(ApplicationPath)) as string;

        public string Path => this._virtualDirectoryObject.GetPropertyValue(nameof(Path)) as string;

        public string PhysicalPath
        {
            get => this._virtualDirectoryObject.GetPropertyValue(nameof(PhysicalPath)) as string;
            set => this._virtualDirectoryObject.SetPropertyValue(nameof(PhysicalPath), value);
        }

        public string SiteName => this._virtualDirectoryObject.GetPropertyValue(nameof(SiteName)) as string;

        /// <summary>
        /// Removes the entry on the server at once, without CommitChanges; the wrapper still holds
        /// its object and should still be disposed.
        /// </summary>
        public void Delete() => this._virtualDirectoryObject.Delete();

        public void CommitChanges() => this._virtualDirectoryObject.Put();

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            // The flag and the null check make a second Dispose do nothing; after the first, every
            // property access fails because the field is null.
            if (disposing && this._virtualDirectoryObject != null)
            {
                this._virtualDirectoryObject.Dispose();
                this._virtualDirectoryObject = null;
            }
            this._disposed = true;
        }

        public static VirtualDirectory Find(Connection connection, string siteName, string path, string applicationPath = null)
        {
            // Site name and path must both match, and the application path when one is given; the
            // first hit is returned.
            string applicationCondition = applicationPath == null ? string.Empty : string.Format(" AND {0} = '{1}'", nameof(ApplicationPath), Connection.EscapeQueryValue(applicationPath));
            // For site "Default", path "/img" and application path "/app" the query is SELECT *
            // FROM VirtualDirectory WHERE SiteName = 'Default' AND Path = '/img' AND
            // ApplicationPath = '/app'; a null application path drops the last condition and
            // matches any application, while an empty one still adds it.
            foreach (ManagementObject virtualDirectoryObject in new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}' AND {3} = '{4}'", nameof(VirtualDirectory), "SiteName", Connection.EscapeQueryValue(siteName), nameof(Path), Connection.EscapeQueryValue(path)) + applicationCondition)).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Virtual directory with path '{0}' found.", path);
                return new VirtualDirectory(virtualDirectoryObject);
            }
            throw new ManagementException(string.Format("The virtual directory with path '{0}' that belongs to site '{1}' does not exist on the connected IIS service.", path, siteName));
        }

        public static IEnumerable<VirtualDirectory> Enumerate(Connection connection, string siteName)
        {
            // Lazy query, run again on each enumeration.
            IEnumerable<ManagementObject> source = new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", nameof(VirtualDirectory), "SiteName", Connection.EscapeQueryValue(siteName)))).Get().Cast<ManagementObject>();
            // Each wrapper owns its own object, so the caller disposes each one it takes.
            return source.Select(virtualDirectoryObject => new VirtualDirectory(virtualDirectoryObject));
        }

        public static VirtualDirectory Create(
            Connection connection,
            string siteName,
            string virtualDirectoryPath,
            string applicationPath,
            string physicalPath)
        {
            // Argument order differs from Application.Create: virtual directory path, application
            // path, physical path, site name.
            new ManagementClass(connection.Scope, new ManagementPath(nameof(VirtualDirectory)), new ObjectGetOptions()).InvokeMethod("Create", new object[]
            {
                virtualDirectoryPath,
                applicationPath,
                physicalPath,
                siteName
            });
            // The log is written before the lookup, so it appears even when Find then throws.
            Log.SendMessage(LogLevel.Information, "Created new virtual directory for path '{0}'.", virtualDirectoryPath);
            // Looked up by site name, virtual directory path and application path, since another
            // application of the site may have a directory with the same path.
            return VirtualDirectory.Find(connection, siteName, virtualDirectoryPath, applicationPath);
        }
    }
}
