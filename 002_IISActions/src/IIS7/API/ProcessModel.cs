using System;
using System.Management;
using System.Security;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Values are cast straight to and from the uint stored in WMI, so member order must not
    /// change.
    /// </summary>
    internal enum ProcessModelIdentityType : uint
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser
    }

    /// <summary>
    /// Wraps the ProcessModel embedded object of an application pool; every access re-reads it from
    /// the pool object passed in.
    /// </summary>
    internal class ProcessModel : IDisposable
    {
        private bool _disposed;
        private ManagementBaseObject _applicationPool;

        private ManagementBaseObject GetProcessModel()
            => (ManagementBaseObject)this._applicationPool.GetPropertyValue("ProcessModel");

        public ProcessModelIdentityType IdentityType
        {
            get => (ProcessModelIdentityType)(uint)this.GetProcessModel().GetPropertyValue("IdentityType");
            // Only the copy returned by this read is changed; whether it reaches the pool depends
            // on how the library returns embedded objects.
            set => this.GetProcessModel().SetPropertyValue("IdentityType", (object)(uint)value);
        }

        public string UserName
        {
            get => this.GetProcessModel().GetPropertyValue(nameof(UserName)) as string;
            set => this.GetProcessModel().SetPropertyValue(nameof(UserName), (object)value);
        }

        public string Password
        {
            get => this.GetProcessModel().GetPropertyValue(nameof(Password)) as string;
            set => this.GetProcessModel().SetPropertyValue(nameof(Password), (object)value);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            // The pool object passed in is disposed here, so the caller's object becomes unusable
            // too.
            if (disposing)
                this._applicationPool?.Dispose();
            this._applicationPool = (ManagementBaseObject)null;
            this._disposed = true;
        }

        public ProcessModel(ManagementObject managementObject)
        {
            this._applicationPool = (ManagementBaseObject)managementObject;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
        }
    }
}
