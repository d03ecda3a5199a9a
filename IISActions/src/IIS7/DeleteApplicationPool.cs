/*
 * Deletes the IIS7 application pool whose expanded `Name` is given, after the base class connects.
 * Any exception from the lookup or the delete is logged and makes the step return false.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Deletes an application pool in the IIS7 service.
    /// </summary>
    public sealed class DeleteApplicationPool : BaseIis7Action
    {
        const string PropertyName = "Name";

        #region Properties

        private string Name
        {
            get { return ExpandProperty(PropertyName); }
        }

        #endregion

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // The lookup uses the expanded name, while `Validate` checks only the raw,
                // unexpanded value.
                API.ApplicationPool applicationPool = API.ApplicationPool.Find(Connection, Name);
                applicationPool.Delete();

                Context.SendLogMessage(string.Format("Deleted application pool with name '{0}'.", Name), StatusType.success);
            }
            catch (Exception ex)
            {
                Context.SendLogMessage("Could not delete application pool. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(GetString(PropertyName)))
                base.SendValidationError(PropertyName, "The application pool's name must be provided.");
        }
    }
}
