/*
 * Builds a BindingElement instance in memory through the connection's scope, fills in its
 * BindingInformation and Protocol, and wraps it; nothing is written to the server here. The two
 * read-only properties read back what Create stored, and Dispose releases the wrapped instance
 * once, after which BindingsObject returns null.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Wraps an unsaved BindingElement instance that is used only as an argument to Site.Create.
    /// </summary>
    internal class Bindings : IDisposable
    {
        private ManagementObject _bindingsObject;
        private bool _disposed;

        public Bindings(ManagementObject bindingsObject)
        {
            this._bindingsObject = bindingsObject;
        }

        public ManagementObject BindingsObject => this._bindingsObject;

        public string BindingInformation => this._bindingsObject.GetPropertyValue(nameof(BindingInformation)) as string;

        public string Protocol => this._bindingsObject.GetPropertyValue(nameof(Protocol)) as string;

        public static Bindings Create(
            Connection connection,
            string address,
            int? port,
            string hostHeader,
            string protocol)
        {
            // Defaults: a blank address becomes "*", a null port 80, a null host header empty, and
            // a blank protocol "HTTP".
            address = string.IsNullOrEmpty(address) ? "*" : address;
            // Any other int, including 0 or a negative number, is passed through unchanged.
            port = port ?? 80;
            // An empty host header is kept as is, whereas an empty address or protocol falls back
            // to its default.
            hostHeader = hostHeader ?? string.Empty;
            protocol = string.IsNullOrEmpty(protocol) ? "HTTP" : protocol;
            ManagementClass managementClass = new ManagementClass(connection.Scope, new ManagementPath("BindingElement"), new ObjectGetOptions());
            ManagementObject instance = managementClass.CreateInstance();
            if (instance == null)
                throw new Exception("Failed to create binding object.");
            instance.SetPropertyValue("BindingInformation", string.Format("{0}:{1}:{2}", address, port, hostHeader));
            instance.SetPropertyValue(nameof(Protocol), protocol);
            // The wrapper owns the instance from here on, so it must stay undisposed until the
            // Site.Create call that reads BindingsObject has run.
            return new Bindings(instance);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing)
                this._bindingsObject?.Dispose();
            this._bindingsObject = null;
            this._disposed = true;
        }
    }
}
