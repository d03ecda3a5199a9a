// Stand-in for the host build tool's action base class: only the members that the actions call.
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    public enum MessageType
    {
        Progress,
        Debug,
        Activity,
        Complete,
        Warning,
        Error
    }

    public abstract class StandardAction
    {
        public ICustomActionExecuteContext Context { get; set; }

        public IProperties Properties { get; set; }

        public abstract bool Execute();

        public abstract void Validate();

        protected object GetProperty(string name) => Properties.get_Property(name);

        protected string GetString(string name) => Properties.get_PropertyAsString(name);

        protected string ExpandExpression(string value) => Context.ExpandExpression(value, false);

        protected string ExpandProperty(string name) => ExpandExpression(GetString(name));

        protected string GetOptionString(string category, string name, string property)
            => Context.GetOptionsObject(category, name)?.Properties.get_PropertyAsString(property);

        protected IFileSet GetFileSet(string name) => Context.GetFileSet(name);

        protected void SendValidationError(string field, string message) => Context.SendValidationError(field, message);

        protected void SendMessage(string message, MessageType type)
        {
            StatusType status = type switch
            {
                MessageType.Error => StatusType.error,
                MessageType.Warning => StatusType.warning,
                MessageType.Complete => StatusType.success,
                _ => StatusType.info
            };
            Context.SendLogMessage(message, status);
        }
    }
}
