/*
 * Reads and sets the identity settings held in the ProcessModel embedded object of an application
 * pool's WMI object. Every read fetches the embedded object afresh, and every write goes through
 * SetProcessModelValue. Nothing is saved to IIS until the owning pool's CommitChanges runs.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// Numbered from 0 to match the unsigned IdentityType value stored in the process model, so 2
    /// reads as NetworkService.
    /// </summary>
    internal enum ProcessModelIdentityType : uint
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser
    }

    internal class ProcessModel : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Holds the pool object given to the constructor, not the embedded process model itself.
        /// </summary>
        private ManagementBaseObject _applicationPool;

        private ManagementBaseObject GetProcessModel()
            => (ManagementBaseObject)this._applicationPool.GetPropertyValue("ProcessModel");

        /// <summary>
        /// The read gives a copy of the embedded object, so the changed copy is written back to the
        /// pool object.
        /// </summary>
        private void SetProcessModelValue(string propertyName, object value)
        {
            ManagementBaseObject processModel = this.GetProcessModel();
            processModel.SetPropertyValue(propertyName, value);
            this._applicationPool.SetPropertyValue("ProcessModel", processModel);
        }

        public ProcessModelIdentityType IdentityType
        {
            get => (ProcessModelIdentityType)(uint)this.GetProcessModel().GetPropertyValue("IdentityType");
            set => this.SetProcessModelValue("IdentityType", (uint)value);
        }

        public string UserName
        {
            get => this.GetProcessModel().GetPropertyValue(nameof(UserName)) as string;
            set => this.SetProcessModelValue(nameof(UserName), value);
        }

        public string Password
        {
            get => this.GetProcessModel().GetPropertyValue(nameof(Password)) as string;
            set => this.SetProcessModelValue(nameof(Password), value);
        }

        /// <summary>
        /// Disposes the object passed to the constructor. When this instance was built by
        /// ApplicationPool.ProcessModel, that object is the pool's own WMI object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;
            if (disposing)
                this._applicationPool?.Dispose();
            this._applicationPool = null;
            this._disposed = true;
        }

        public ProcessModel(ManagementObject managementObject)
        {
            this._applicationPool = managementObject;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
