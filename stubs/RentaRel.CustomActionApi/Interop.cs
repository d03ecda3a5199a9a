// Stand-in for the host build tool's action API (its COM interop interfaces): only the members that the actions call.
namespace RentaRel.CustomActionApi.Interop
{
    public enum StatusType
    {
        info,
        warning,
        error,
        success
    }

    public interface IStrings
    {
        int Count { get; }
        string get_Strings(int index);
    }

    public interface IProperties
    {
        object get_Property(string name);
        string get_PropertyAsString(string name);
        int get_PropertyAsInteger(string name);
        bool get_PropertyAsBoolean(string name);
        IStrings get_PropertyAsStrings(string name);
    }

    public interface IOptionsObject
    {
        IProperties Properties { get; }
    }

    public interface IFileSet
    {
        string ExpandedBaseDirectory { get; }
        int Count { get; }
        string get_FileName(int index);
        long GetTotalSize();
    }

    public interface ICustomActionValidateContext
    {
        IOptionsObject GetOptionsObject(string category, string name);
        void SendOptionsValidationError(string message);
        void SendValidationError(string field, string message);
    }

    public interface ICustomActionExecuteContext : ICustomActionValidateContext
    {
        void SendLogMessage(string message, StatusType status);
        void SendProgressMessage(string message, int percent);
        void SetVariable(string name, object value);
        string DecryptString(string value);
        string ExpandExpression(string value, bool raiseErrors);
        IFileSet GetFileSet(string name);
    }

    /// <summary>
    /// An object that the host lists in a project, under its category.
    /// </summary>
    public interface IProjectObject
    {
        string Category { get; }
        string Name { get; }
    }
}
