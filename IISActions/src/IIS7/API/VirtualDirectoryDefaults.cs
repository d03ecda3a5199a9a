/*
 * Reads and writes three properties of an embedded object handed in by its owner; a set is seen by
 * the next get on the same wrapper, and the setters make no server call of their own.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Wraps an application's VirtualDirectoryDefaults embedded object; changes are saved only
    /// through the owning object.
    /// </summary>
    internal class VirtualDirectoryDefaults : IDisposable
    {
        private ManagementBaseObject _virtualDirectoryDefaultsObject;
        private bool _disposed;

        /// <summary>
        /// The object is stored as given with no null check, so a null argument fails only on the
        /// first property access.
        /// </summary>
        internal VirtualDirectoryDefaults(ManagementBaseObject virtualDirectoryDefaultsObject)
        {
            this._virtualDirectoryDefaultsObject = virtualDirectoryDefaultsObject;
        }

        public ManagementBaseObject VirtualDirectoryDefaultsObject => this._virtualDirectoryDefaultsObject;

        public bool AllowSubDirConfig
        {
            // Unboxing to bool throws when the property holds no value.
            get => (bool)this._virtualDirectoryDefaultsObject.GetPropertyValue(nameof(AllowSubDirConfig));
            set => this._virtualDirectoryDefaultsObject.SetPropertyValue(nameof(AllowSubDirConfig), value);
        }

        public string Path
        {
            get => this._virtualDirectoryDefaultsObject.GetPropertyValue(nameof(Path)) as string;
            set => this._virtualDirectoryDefaultsObject.SetPropertyValue(nameof(Path), value);
        }

        public string PhysicalPath
        {
            get => this._virtualDirectoryDefaultsObject.GetPropertyValue(nameof(PhysicalPath)) as string;
            set => this._virtualDirectoryDefaultsObject.SetPropertyValue(nameof(PhysicalPath), value);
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
            // Dispose releases the embedded object, which the owning Application also holds
            // through its cache.
            if (disposing && this._virtualDirectoryDefaultsObject != null)
            {
                // Application keeps returning this same cached wrapper, so after this every
                // property read through it fails on the null field.
                this._virtualDirectoryDefaultsObject.Dispose();
                this._virtualDirectoryDefaultsObject = null;
            }
            this._disposed = true;
        }
    }
}
