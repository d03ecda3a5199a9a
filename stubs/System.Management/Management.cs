// Stand-in for the System.Management WMI client (the NuGet package runs only on Windows): only the members that
// the actions call. Every call goes to WmiServer, the in-memory stand-in of the WMI servers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Default,
        PacketPrivacy
    }

    public enum ImpersonationLevel
    {
        Default,
        Impersonate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class EnumerationOptions { }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options;
        }

        public ManagementPath Path { get; }
        public ConnectionOptions Options { get; }
        public bool IsConnected => Namespace != null;
        internal WmiNamespace Namespace { get; private set; }

        /// <summary>Throws as an unreachable server does when the host is unknown.</summary>
        public void Connect()
        {
            // Only the path reaches WmiServer here, and Options (user name, password, timeout,
            // authentication and impersonation) are ignored, whereas System.Management uses them
            // to make the connection.
            Namespace = WmiServer.Connect(Path.Path);
        }

        internal WmiNamespace Connected()
        {
            if (!IsConnected)
                Connect();
            return Namespace;
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) { ClassName = className; }

        internal string ClassName { get; }

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set => SetPropertyValue(propertyName, value);
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!Values.TryGetValue(propertyName, out var value))
                throw new ManagementException("Not found: property " + propertyName);
            return value;
        }

        /// <summary>A number set on a property of another number type is converted to it, as WMI does.</summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            // This stub accepts any property name and adds it, unlike System.Management, which
            // throws ManagementException for a property the class does not define.
            if (Values.TryGetValue(propertyName, out var old) && old != null && value != null && old.GetType() != value.GetType()
                && old.GetType().IsPrimitive && value.GetType().IsPrimitive)
                value = Convert.ChangeType(value, old.GetType());
            Values[propertyName] = value;
        }

        internal T CopyTo<T>(T copy) where T : ManagementBaseObject
        {
            foreach (var pair in Values)
                copy.Values[pair.Key] = CopyValue(pair.Value);
            return copy;
        }

        private static object CopyValue(object value) => value switch
        {
            ManagementBaseObject embedded => embedded.CopyTo(new ManagementBaseObject(embedded.ClassName)),
            object[] array => array.Select(CopyValue).ToArray(),
            _ => value
        };

        /// <summary>
        /// This stub does nothing here; in System.Management, Dispose releases the underlying WMI
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, ManagementScope scope, string path) : base(className)
        {
            Scope = scope;
            Path = new ManagementPath(path);
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : this(null, scope, path.Path) { }

        internal ManagementScope Scope { get; }

        public ManagementPath Path { get; private set; }

        /// <summary>Reads the instance that Path names from the server.</summary>
        public void Get()
        {
            var stored = Scope.Connected().Find(Path.Path) ?? throw new ManagementException("Not found: " + Path.Path);
            Values.Clear();
            stored.CopyTo(this);
            Path = stored.Path;
        }

        public object InvokeMethod(string methodName, object[] args)
            => Scope.Connected().Invoke(this, methodName, args, null)["ReturnValue"];

        /// <summary>
        /// This stub ignores the method name and returns an empty parameter object, whereas
        /// System.Management reads the method's input parameters from the class definition.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject("__PARAMETERS");

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
            => Scope.Connected().Invoke(this, methodName, null, inParameters);

        /// <summary>
        /// This stub returns nothing; in System.Management, Put returns the ManagementPath of the
        /// saved instance.
        /// </summary>
        public void Put() => Scope.Connected().Put(this);

        public void Delete() => Scope.Connected().Delete(Path.Path);

        public ManagementObjectCollection GetRelated(string relatedClass)
            => Scope.Connected().Related(this, relatedClass, null);

        /// <summary>
        /// Only relatedClass and relationshipClass reach the query; the qualifiers, roles,
        /// classDefinitionsOnly and options are ignored, unlike System.Management, which applies
        /// them.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
            string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
            => Scope.Connected().Related(this, relatedClass, relationshipClass);
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.Path, scope, path.Path) { }

        /// <summary>A new, unsaved instance of this class.</summary>
        public ManagementObject CreateInstance() => new ManagementObject(ClassName, Scope, null);
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> items) { _items = items.ToList(); }

        public int Count => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get() => _scope.Connected().Query(_query.QueryString, _scope);
    }
}
