// Stand-in for the host build tool: a plain in-memory host that runs actions. It keeps secrets unencrypted,
// so DecryptString returns its input as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    /// <summary>
    /// Property values typed as bool, int, string or a string list (string[]).
    /// </summary>
    public class PropertyBag : Dictionary<string, object>, IProperties, IOptionsObject
    {
        public PropertyBag() : base(StringComparer.OrdinalIgnoreCase) { }

        public IProperties Properties => this;

        public object get_Property(string name) => TryGetValue(name, out var value) ? value : null;

        /// <summary>A string list reads as its lines.</summary>
        public string get_PropertyAsString(string name) => get_Property(name) is string[] list ? string.Join("\n", list) : get_Property(name)?.ToString();

        public int get_PropertyAsInteger(string name) => Convert.ToInt32(get_Property(name) ?? 0);

        public bool get_PropertyAsBoolean(string name) => get_Property(name) is bool value && value;

        public IStrings get_PropertyAsStrings(string name) => get_Property(name) is string[] list ? new Strings(list) : null;

        private sealed class Strings : IStrings
        {
            private readonly string[] _items;
            public Strings(string[] items) { _items = items; }
            public int Count => _items.Length;
            public string get_Strings(int index) => _items[index];
        }
    }

    /// <summary>
    /// A base directory and include patterns (* within a folder, ** across folders), matched against the disk.
    /// </summary>
    public class FileSet : IFileSet
    {
        private readonly List<string> _files;

        public FileSet(string baseDirectory, params string[] includes)
        {
            ExpandedBaseDirectory = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var patterns = includes.Select(p => new Regex("^" + Regex.Escape(p.Replace('\\', '/'))
                .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$")).ToList();
            _files = !Directory.Exists(ExpandedBaseDirectory) ? new List<string>() : Directory
                .EnumerateFiles(ExpandedBaseDirectory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Where(f => patterns.Any(p => p.IsMatch(Path.GetRelativePath(ExpandedBaseDirectory, f).Replace('\\', '/')))).ToList();
        }

        public string ExpandedBaseDirectory { get; }
        public int Count => _files.Count;
        public string get_FileName(int index) => _files[index];
        public long GetTotalSize() => _files.Sum(f => new FileInfo(f).Length);
    }

    public class InMemoryHost : ICustomActionExecuteContext
    {
        private static readonly Regex VariablePattern = new Regex("%([A-Za-z_][A-Za-z0-9_.]*)%");

        public Dictionary<string, PropertyBag> Options { get; } = new Dictionary<string, PropertyBag>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FileSet> FileSets { get; } = new Dictionary<string, FileSet>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every message in order: its type (a StatusType name, "validation" or "progress") and its text.</summary>
        public List<KeyValuePair<string, string>> Log { get; } = new List<KeyValuePair<string, string>>();
        public List<string> ValidationErrors { get; } = new List<string>();

        /// <summary>Called with each message as it is logged.</summary>
        public Action<string, string> OnMessage { get; set; }

        public PropertyBag GetOptions(string category, string name)
        {
            if (!Options.TryGetValue(category + "/" + name, out var options))
                Options[category + "/" + name] = options = new PropertyBag();
            return options;
        }

        /// <summary>Loads every assembly beside the host once, so that their action classes can be found.</summary>
        private static readonly Lazy<bool> AssembliesLoaded = new Lazy<bool>(() =>
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try { System.Reflection.Assembly.LoadFrom(file); } catch (BadImageFormatException) { }
            }
            return true;
        });

        /// <summary>
        /// Creates the action named by its class's full name (public or internal) from the loaded action assemblies.
        /// </summary>
        public static StandardAction CreateAction(string typeName)
        {
            _ = AssembliesLoaded.Value;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(StandardAction).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException(string.Format("Unknown action class '{0}'.", typeName));
            return (StandardAction)Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Runs one step as the host does: Validate, and Execute only when no validation error was sent.
        /// </summary>
        public bool Run(StandardAction action, PropertyBag properties)
        {
            action.Context = this;
            action.Properties = properties;
            int errors = ValidationErrors.Count;
            action.Validate();
            return ValidationErrors.Count == errors && action.Execute();
        }

        private void Add(string type, string message)
        {
            Log.Add(new KeyValuePair<string, string>(type, message));
            OnMessage?.Invoke(type, message);
        }

        public IOptionsObject GetOptionsObject(string category, string name) => GetOptions(category, name);

        public void SendOptionsValidationError(string message) => SendValidationError("Options", message);

        public void SendValidationError(string field, string message)
        {
            ValidationErrors.Add(field + ": " + message);
            Add("validation", field + ": " + message);
        }

        public void SendLogMessage(string message, StatusType status) => Add(status.ToString(), message);

        public void SendProgressMessage(string message, int percent) => Add("progress", string.Format("{0}% {1}", percent, message));

        public void SetVariable(string name, object value) => Variables[name] = Convert.ToString(value);

        public string DecryptString(string value) => value;

        public string ExpandExpression(string value, bool raiseErrors)
            => value == null ? null : VariablePattern.Replace(value, m => Variables.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

        public IFileSet GetFileSet(string name) => FileSets.TryGetValue(name, out var fileSet) ? fileSet : null;
    }
}
