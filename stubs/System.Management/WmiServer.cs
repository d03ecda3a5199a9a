// Stand-in for the WMI servers that the actions reach: hosts holding namespaces of class instances, loaded
// from wmi-seed.json, with the methods of the IIS (root\WebAdministration) and Hyper-V (root\virtualization)
// providers in the files beside this one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public static class WmiServer
    {
        /// <summary>Numbers of these properties are held as the CIM types that WMI returns; other numbers as int.</summary>
        private static readonly Dictionary<string, Type> CimTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "ID", typeof(uint) }, { "IdentityType", typeof(uint) }, { "EnabledState", typeof(ushort) }, { "SettingType", typeof(ushort) }
        };

        private static Dictionary<string, WmiNamespace> _namespaces;

        /// <summary>Drops every change and loads the seed file again.</summary>
        public static void Reset()
        {
            lock (typeof(WmiServer))
            {
                _namespaces = new Dictionary<string, WmiNamespace>(StringComparer.OrdinalIgnoreCase);
                using var seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wmi-seed.json")));
                foreach (var host in seed.RootElement.EnumerateObject())
                    foreach (var ns in host.Value.EnumerateObject())
                    {
                        var space = new WmiNamespace(host.Name, ns.Name);
                        foreach (var cls in ns.Value.EnumerateObject())
                            foreach (var item in cls.Value.EnumerateArray())
                                space.Add(ReadObject(item, new ManagementBaseObject(cls.Name)));
                        _namespaces[host.Name + "\\" + ns.Name] = space;
                    }
            }
        }

        private static ManagementBaseObject ReadObject(JsonElement json, ManagementBaseObject target)
        {
            foreach (var property in json.EnumerateObject())
                target.Values[property.Name] = ReadValue(property.Name, property.Value);
            return target;
        }

        private static object ReadValue(string name, JsonElement json) => json.ValueKind switch
        {
            JsonValueKind.String => json.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => Convert.ChangeType(json.GetInt64(), CimTypes.TryGetValue(name, out var type) ? type : typeof(int)),
            JsonValueKind.Array => json.EnumerateArray().Select(e => ReadValue(name, e)).ToArray(),
            JsonValueKind.Object => ReadObject(json, new ManagementBaseObject(name)),
            _ => null
        };

        /// <summary>
        /// Resolves "\\host\namespace" or a local "namespace"; an unknown host refuses as an unreachable server does.
        /// </summary>
        internal static WmiNamespace Connect(string scopePath)
        {
            string host = "localhost", ns = scopePath;
            if (scopePath.StartsWith(@"\\"))
            {
                int slash = scopePath.IndexOf('\\', 2);
                host = scopePath.Substring(2, slash - 2);
                ns = scopePath.Substring(slash + 1);
            }
            if (host == "." || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                host = "localhost";
            lock (typeof(WmiServer))
            {
                if (_namespaces == null)
                    Reset();
                if (!_namespaces.Keys.Any(k => k.StartsWith(host + "\\", StringComparison.OrdinalIgnoreCase)))
                    throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
                return _namespaces.TryGetValue(host + "\\" + ns, out var space) ? space : throw new ManagementException("Invalid namespace");
            }
        }
    }

    /// <summary>
    /// One namespace on one host. Callers get copies; Put writes a copy back and Delete removes the instance.
    /// </summary>
    internal partial class WmiNamespace
    {
        private static readonly Regex SelectPattern = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ConditionPattern = new Regex(@"\G\s*(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""|(-?\d+))\s*(?:AND\b|$)", RegexOptions.IgnoreCase);

        private readonly List<ManagementObject> _instances = new List<ManagementObject>();
        private int _nextId;

        public WmiNamespace(string host, string name)
        {
            Host = host;
            Name = name;
        }

        public string Host { get; }
        public string Name { get; }

        /// <summary>Stores a new instance under a path of its own and returns that path.</summary>
        public string Add(ManagementBaseObject values)
        {
            // Paths end in an Id counted per namespace instead of the class's key properties that
            // real WMI object paths carry. Only paths handed out here can be found, and Reset
            // numbers them afresh.
            var path = string.Format(@"\\{0}\{1}:{2}.Id={3}", Host, Name, values.ClassName, ++_nextId);
            _instances.Add(values.CopyTo(new ManagementObject(values.ClassName, null, path)));
            return path;
        }

        public ManagementObject Find(string path)
        {
            lock (this)
                return _instances.FirstOrDefault(i => string.Equals(i.Path.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<ManagementObject> OfClass(string className)
            => _instances.Where(i => string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase)).ToList();

        private ManagementObjectCollection Copies(IEnumerable<ManagementObject> stored, ManagementScope scope)
            => new ManagementObjectCollection(stored.Select(i => i.CopyTo(new ManagementObject(i.ClassName, scope, i.Path.Path))));

        /// <summary>SELECT * FROM Class [WHERE Prop = value [AND ...]], strings compared without case.</summary>
        public ManagementObjectCollection Query(string query, ManagementScope scope)
        {
            // Only SELECT * with equality tests joined by AND is understood. Property lists, OR,
            // LIKE, operators other than = and other WQL forms fail here with Invalid query, where
            // WMI would run them.
            var select = SelectPattern.Match(query);
            if (!select.Success)
                throw new ManagementException("Invalid query");
            var conditions = new List<KeyValuePair<string, object>>();
            if (select.Groups[2].Success)
            {
                var where = select.Groups[2].Value;
                int position = 0;
                for (var m = ConditionPattern.Match(where); m.Success && position < where.Length; m = ConditionPattern.Match(where, position))
                {
                    object literal = m.Groups[4].Success ? long.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
                        : Regex.Replace(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value, @"\\(.)", "$1");
                    conditions.Add(new KeyValuePair<string, object>(m.Groups[1].Value, literal));
                    position = m.Index + m.Length;
                }
                if (position < where.Length)
                    throw new ManagementException("Invalid query");
            }
            lock (this)
                return Copies(OfClass(select.Groups[1].Value).Where(i => conditions.All(c => Matches(i, c.Key, c.Value))), scope);
        }

        private static bool Matches(ManagementBaseObject instance, string property, object literal)
        {
            // A condition on a property the instance lacks simply fails to match here, while WMI
            // rejects a query that names a property the class does not have.
            if (!instance.Values.TryGetValue(property, out var value) || value == null)
                return false;
            if (literal is long number && value is IConvertible && !(value is string))
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(literal, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        public void Put(ManagementObject copy)
        {
            lock (this)
            {
                var stored = Find(copy.Path.Path) ?? throw new ManagementException("Not found: " + copy.Path.Path);
                stored.Values.Clear();
                copy.CopyTo(stored);
            }
        }

        public void Delete(string path)
        {
            lock (this)
            {
                var stored = Find(path) ?? throw new ManagementException("Not found: " + path);
                foreach (var dependent in Dependents(stored))
                    _instances.Remove(dependent);
                _instances.Remove(stored);
            }
        }

        /// <summary>A class method when target is a ManagementClass, else an instance method. Positional args are named by Parameters.</summary>
        public ManagementBaseObject Invoke(ManagementObject target, string method, object[] args, ManagementBaseObject inParameters)
        {
            var key = target.ClassName + "." + method;
            var input = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (inParameters != null)
                foreach (var pair in inParameters.Values)
                    input[pair.Key] = pair.Value;
            if (args != null && Parameters.TryGetValue(key, out var names))
                for (int i = 0; i < names.Length && i < args.Length; i++)
                    input[names[i]] = args[i];
            lock (this)
            {
                var stored = target is ManagementClass ? null : Find(target.Path.Path) ?? throw new ManagementException("Not found: " + target.Path.Path);
                var output = new ManagementBaseObject("__PARAMETERS");
                output.Values["ReturnValue"] = Call(stored?.ClassName ?? target.ClassName, method, stored, input, output);
                return output;
            }
        }

        private object Call(string className, string method, ManagementObject target, Dictionary<string, object> input, ManagementBaseObject output)
            => Name.EndsWith("virtualization", StringComparison.OrdinalIgnoreCase)
                ? CallVirtualization(className, method, input, output)
                : CallWebAdministration(className, method, target, input);

        private ManagementObject First(string className, params string[] propertiesAndValues)
            => OfClass(className).FirstOrDefault(i => Enumerable.Range(0, propertiesAndValues.Length / 2)
                .All(n => Matches(i, propertiesAndValues[2 * n], propertiesAndValues[2 * n + 1])));

        public ManagementObjectCollection Related(ManagementObject source, string relatedClass, string relationshipClass)
        {
            lock (this)
                return Copies(RelatedTo(source, relatedClass, relationshipClass), source.Scope);
        }
    }
}
