/*
 * Wraps IIS site instances from the WebAdministration WMI namespace and gives access to their ID,
 * name and application defaults and to the Start, Stop and GetState instance methods. Restart
 * combines these: it stops the site, polls its state until it reports Stopped, and then starts it.
 * The static Find, Exists, Enumerate and Create methods query or create sites through a
 * Connection's scope, and Create calls the class method with a single binding and then fetches the
 * new site by name. Property changes are saved only by CommitChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace IIS.Actions.IIS7.API
{
    internal class Site : IDisposable
    {
        private ManagementObject _siteObject;
        private ApplicationDefaults _cachedApplicationDefaults;
        private bool _disposed;

        private Site(ManagementObject siteObject)
        {
            this._siteObject = siteObject;
        }

        public ManagementObject SiteObject => this._siteObject;

        /// <summary>
        /// Unboxing as uint requires the WMI ID property to arrive as a boxed uint.
        /// </summary>
        public uint ID => (uint)this._siteObject.GetPropertyValue(nameof(ID));

        public string Name => this._siteObject.GetPropertyValue(nameof(Name)) as string;

        public ApplicationDefaults ApplicationDefaults
        {
            // Created from the embedded ApplicationDefaults value on first read and then cached.
            // Dispose releases this cached wrapper along with the site object.
            get => this._cachedApplicationDefaults ?? (this._cachedApplicationDefaults = new ApplicationDefaults((ManagementBaseObject)this._siteObject.GetPropertyValue(nameof(ApplicationDefaults))));
        }

        public RuntimeState GetState()
            => (RuntimeState)(uint)this._siteObject.InvokeMethod(nameof(GetState), null);

        public void Stop()
            => this._siteObject.InvokeMethod(nameof(Stop), null);

        public void Start()
            => this._siteObject.InvokeMethod(nameof(Start), null);

        public void Restart()
        {
            // After Stop, the state is checked up to six times, with a two-second sleep after each
            // of the first five checks that do not report Stopped. If the sixth check still does
            // not report Stopped, after about ten seconds, an exception is thrown and Start is
            // never called.
            int maxChecks = 5;
            int checks = 0;
            this.Stop();
            while (this.GetState() != RuntimeState.Stopped)
            {
                if (checks >= maxChecks)
                    throw new ManagementException(string.Format("The site '{0}' did not stop within the allocated time.", this.Name));
                ++checks;
                Thread.Sleep(2000);
            }
            this.Start();
        }

        public void Delete() => this._siteObject.Delete();

        public void CommitChanges() => this._siteObject.Put();

        public static Site Create(
            Connection connection,
            string name,
            string path,
            bool autoStart,
            Bindings binding)
        {
            // The binding is wrapped in a one-element array, so the site is created with exactly
            // the one given binding. The method's return value is not used.
            new ManagementClass(connection.Scope, new ManagementPath(nameof(Site)), new ObjectGetOptions()).InvokeMethod("Create", new object[]
            {
                name,
                new object[] { binding.BindingsObject },
                path,
                autoStart
            });
            Log.SendMessage(LogLevel.Information, "Created new web site with name '{0}'.", name);
            return Site.Find(connection, name);
        }

        public static Site Find(Connection connection, string name)
        {
            foreach (ManagementObject siteObject in new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", nameof(Site), "Name", Connection.EscapeQueryValue(name)))).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Web site matching name '{0}' found.", name);
                return new Site(siteObject);
            }
            throw new ManagementException(string.Format("The site with name '{0}' does not exist on the connected IIS service.", name));
        }

        public static Site Find(Connection connection, int id)
        {
            // The numeric ID goes into the query unquoted and is compared with the site's ID
            // property.
            foreach (ManagementObject siteObject in new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = {2}", nameof(Site), "ID", id))).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Web site with ID '{0}' found.", id);
                return new Site(siteObject);
            }
            throw new ManagementException(string.Format("The site with ID '{0}' does not exist on the connected IIS service.", id));
        }

        internal static bool Exists(Connection connection, string name)
        {
            // Unlike the other lookups, the name is enclosed in double quotes, which
            // EscapeQueryValue also escapes. Count reads the whole result to count the matches.
            return new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = \"{2}\"", nameof(Site), "Name", Connection.EscapeQueryValue(name)))).Get().Count > 0;
        }

        public static IEnumerable<Site> Enumerate(Connection connection)
        {
            IEnumerable<ManagementObject> source = new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0}", nameof(Site)))).Get().Cast<ManagementObject>();
            // The query runs now, but wrappers are built lazily on each pass over the result, and
            // the caller must dispose each one.
            return source.Select(siteObject => new Site(siteObject));
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. The site object and the cached application defaults are
        /// disposed and cleared only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing)
            {
                if (this._siteObject != null)
                {
                    this._siteObject.Dispose();
                    this._siteObject = null;
                }
                if (this._cachedApplicationDefaults != null)
                {
                    this._cachedApplicationDefaults.Dispose();
                    this._cachedApplicationDefaults = null;
                }
            }
            this._disposed = true;
        }
    }
}
