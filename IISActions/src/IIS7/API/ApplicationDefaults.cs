/*
 * Wraps a site's embedded application-defaults object and reads and writes its ApplicationPool and
 * EnabledProtocols values by property name. It has no save method of its own.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    internal class ApplicationDefaults : IDisposable
    {
        private ManagementBaseObject _applicationDefaultsObject;
        private bool _disposed;

        internal ApplicationDefaults(ManagementBaseObject applicationDefaultsObject)
        {
            this._applicationDefaultsObject = applicationDefaultsObject;
        }

        public ManagementBaseObject ApplicationDefaultsObject => this._applicationDefaultsObject;

        public string ApplicationPool
        {
            get => this._applicationDefaultsObject.GetPropertyValue(nameof(ApplicationPool)) as string;
            set => this._applicationDefaultsObject.SetPropertyValue(nameof(ApplicationPool), value);
        }

        public string EnabledProtocols
        {
            get => this._applicationDefaultsObject.GetPropertyValue(nameof(EnabledProtocols)) as string;
            set => this._applicationDefaultsObject.SetPropertyValue(nameof(EnabledProtocols), value);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once. The field is cleared even when disposing is false, so
        /// later accessor calls dereference a null object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing)
                this._applicationDefaultsObject?.Dispose();
            this._applicationDefaultsObject = null;
            this._disposed = true;
        }
    }
}
