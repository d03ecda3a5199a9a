/*
 * Wraps IIS application pool instances from the WebAdministration WMI namespace and defines the
 * runtime-state and pipeline-mode values they report. Property accessors read and write named WMI
 * properties on the wrapped object. Start, Stop, Recycle and GetState invoke the instance methods
 * of the same names, while property edits are saved only by CommitChanges. The static Find,
 * Exists, Enumerate and Create methods run queries through a Connection's scope, and Create calls
 * the class method and then fetches the new pool through Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace IIS.Actions.IIS7.API
{
    /// <summary>
    /// The values follow the numbers returned by GetState, from 0 for Starting to 4 for Unknown.
    /// The uint base matches the cast applied to the method result.
    /// </summary>
    internal enum RuntimeState : uint
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    /// <summary>
    /// Mapped to the integer ManagedPipelineMode property, so 0 is Integrated and 1 is Classic.
    /// </summary>
    internal enum PipelineMode
    {
        Integrated,
        Classic
    }

    internal class ApplicationPool : IDisposable
    {
        private ManagementObject _applicationPoolObject;
        private bool _disposed;

        private ApplicationPool(ManagementObject applicationPoolObject)
        {
            this._applicationPoolObject = applicationPoolObject;
        }

        public ManagementObject ApplicationPoolObject => this._applicationPoolObject;

        public string Name => this._applicationPoolObject.GetPropertyValue(nameof(Name)) as string;

        /// <summary>
        /// InvokeMethod returns the WMI result boxed, so it is unboxed as uint before the enum
        /// cast. For example, a result of 3 yields Stopped.
        /// </summary>
        public RuntimeState GetState()
            => (RuntimeState)(uint)this._applicationPoolObject.InvokeMethod(nameof(GetState), null);

        public PipelineMode PipelineMode
        {
            get
            {
                // Unboxing as int requires the property to arrive as a boxed int, and the number
                // is then read as a PipelineMode.
                return (PipelineMode)(int)this._applicationPoolObject.GetPropertyValue("ManagedPipelineMode");
            }
            set
            {
                this._applicationPoolObject.SetPropertyValue("ManagedPipelineMode", (int)value);
            }
        }

        public string FrameworkVersion
        {
            get => this._applicationPoolObject.GetPropertyValue("ManagedRuntimeVersion") as string;
            set => this._applicationPoolObject.SetPropertyValue("ManagedRuntimeVersion", value);
        }

        public bool Enable32BitAppOnWin64
        {
            get => (bool)this._applicationPoolObject.GetPropertyValue("Enable32BitAppOnWin64");
            set => this._applicationPoolObject.SetPropertyValue("Enable32BitAppOnWin64", value);
        }

        /// <summary>
        /// Each read creates a new ProcessModel over this pool's object. Its setters write into
        /// that object, so CommitChanges on the pool saves them. Disposing the ProcessModel also
        /// disposes this pool's object.
        /// </summary>
        public ProcessModel ProcessModel => new ProcessModel(this.ApplicationPoolObject);

        public void Start()
            => this._applicationPoolObject.InvokeMethod(nameof(Start), null);

        public void Stop()
            => this._applicationPoolObject.InvokeMethod(nameof(Stop), null);

        public void Recycle()
            => this._applicationPoolObject.InvokeMethod(nameof(Recycle), null);

        public void Delete() => this._applicationPoolObject.Delete();

        public void CommitChanges() => this._applicationPoolObject.Put();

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
                this._applicationPoolObject?.Dispose();
            this._applicationPoolObject = null;
            this._disposed = true;
        }

        public static IEnumerable<ApplicationPool> Enumerate(Connection connection)
        {
            // The query runs when Enumerate is called, while wrappers are built lazily on each
            // pass over the result and must be disposed by the caller.
            IEnumerable<ManagementObject> source = new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0}", nameof(ApplicationPool)))).Get().Cast<ManagementObject>();
            return source.Select(applicationPoolObject => new ApplicationPool(applicationPoolObject));
        }

        public static ApplicationPool Find(Connection connection, string name)
        {
            // Returns a wrapper for the first matching pool and logs the hit. If nothing matches,
            // the exception below is thrown.
            foreach (ManagementObject applicationPoolObject in new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", nameof(ApplicationPool), "Name", Connection.EscapeQueryValue(name)))).Get().Cast<ManagementObject>())
            {
                Log.SendMessage(LogLevel.Information, "Application pool with name '{0}' found.", name);
                return new ApplicationPool(applicationPoolObject);
            }
            throw new ManagementException(string.Format("The application pool with name '{0}' does not exist on the connected IIS service.", name));
        }

        internal static bool Exists(Connection connection, string name)
        {
            // Any stops at the first result, and only a bool is returned, so the caller gets no
            // wrapper to dispose.
            if (!new ManagementObjectSearcher(connection.Scope, new SelectQuery(string.Format("SELECT * FROM {0} WHERE {1} = '{2}'", nameof(ApplicationPool), "Name", Connection.EscapeQueryValue(name)))).Get().Cast<ManagementObject>().Any())
                return false;
            Log.SendMessage(LogLevel.Information, string.Format("Application Pool with name '{0}' found.", name));
            return true;
        }

        public static ApplicationPool Create(Connection connection, string name, bool autoStart)
        {
            // The arguments go to the WMI class method in the order name, then auto-start flag,
            // and its return value is not used.
            new ManagementClass(connection.Scope, new ManagementPath(nameof(ApplicationPool)), new ObjectGetOptions()).InvokeMethod("Create", new object[]
            {
                name,
                autoStart
            });
            Log.SendMessage(LogLevel.Information, "Created new application pool with name '{0}'.", name);
            // The created pool is fetched back by name; if it cannot be found, Find throws.
            return ApplicationPool.Find(connection, name);
        }
    }
}
