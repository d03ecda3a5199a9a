using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.Threading;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Wraps one WMI Site instance; setters take effect only after CommitChanges.
    /// </summary>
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

        public uint ID => (uint)this._siteObject.GetPropertyValue(nameof(ID));

        public string Name => this._siteObject.GetPropertyValue(nameof(Name)) as string;

        public ApplicationDefaults ApplicationDefaults
        {
            // Created once and cached; Dispose releases it together with the site object.
            get => this._cachedApplicationDefaults ?? (this._cachedApplicationDefaults = new ApplicationDefaults((ManagementBaseObject)this._siteObject.GetPropertyValue(nameof(ApplicationDefaults))));
        }

        public RuntimeState GetState()
            => (RuntimeState)(uint)this._siteObject.InvokeMethod(nameof(GetState), (object[])null);

        public void Stop()
            => this._siteObject.InvokeMethod(nameof(Stop), (object[])null);

        public void Start()
            => this._siteObject.InvokeMethod(nameof(Start), (object[])null);

        /// <summary>
        /// Stops the site, then polls its state up to five times, two seconds apart, about ten
        /// seconds in all, before starting it again.
        /// </summary>
        public void Restart()
        {
            int num1 = 5;
            int num2 = 0;
            this.Stop();
            while (this.GetState() != RuntimeState.Stopped)
            {
                // Throws instead of starting a site that is still stopping; the site is then left
                // stopping or stopped.
                if (num2 >= num1)
                    throw new ManagementException(string.Format("The site '{0}' did not stop within the allocated time.", (object)this.Name));
                ++num2;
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
            // Arguments are positional: name, an array of binding elements (only one here),
            // physical path, autoStart.
            new ManagementClass(connection.Scope, new ManagementPath(nameof(Site)), new ObjectGetOptions()).InvokeMethod("Create", new object[4]
            {
        (object) name,
        (object) new object[1]{ (object) binding.BindingsObject },
        (object) path,
                (object) autoStart
            });
            Log.SendMessage(LogLevel.Information, "Created new web site with name '{0}'.", (object)name);
            return Site.Find(connection, name);
        }

        public static Site Find(Connection connection, string name)
        {
            // Returns the first site whose name matches; the query is case-sensitive only as far
            // as the server is.
            foreach (ManagementObject siteObject in new ManagementObjectSearcher(connection.Scope, (ObjectQuery)new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", (object)nameof(Site), (object)"Name", (object)Connection.EscapeQueryValue(name)))).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Web site matching name '{0}' found.", (object)name);
                return new Site(siteObject);
            }
            throw new ManagementException(string.Format("The site with name '{0}' does not exist on the connected IIS service.", (object)name));
        }

        public static Site Find(Connection connection, int id)
        {
            // The ID is inserted as a number, unquoted, so no escaping is needed.
            foreach (ManagementObject siteObject in new ManagementObjectSearcher(connection.Scope, (ObjectQuery)new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = {2}", (object)nameof(Site), (object)"ID", (object)id))).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Web site with ID '{0}' found.", (object)id);
                return new Site(siteObject);
            }
            throw new ManagementException(string.Format("The site with ID '{0}' does not exist on the connected IIS service.", (object)id));
        }

        internal static bool Exists(Connection connection, string name)
        {
            // This query uses double quotes, while the others use single quotes; EscapeQueryValue
            // escapes both kinds.
            return new ManagementObjectSearcher(connection.Scope, (ObjectQuery)new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = \"{2}\"", (object)nameof(Site), (object)"Name", (object)Connection.EscapeQueryValue(name)))).Get().Count > 0;
        }

        public static IEnumerable<Site> Enumerate(Connection connection)
        {
            IEnumerable<ManagementObject> source = new ManagementObjectSearcher(connection.Scope, (ObjectQuery)new SelectQuery(string.Format("SELECT * FROM {0}", (object)nameof(Site)))).Get().Cast<ManagementObject>();
            return source.Select<ManagementObject, Site>(siteObject => new Site(siteObject));
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing)
            {
                if (this._siteObject != null)
                {
                    this._siteObject.Dispose();
                    this._siteObject = (ManagementObject)null;
                }
                if (this._cachedApplicationDefaults != null)
                {
                    this._cachedApplicationDefaults.Dispose();
                    this._cachedApplicationDefaults = (ApplicationDefaults)null;
                }
            }
            this._disposed = true;
        }
    }
}
