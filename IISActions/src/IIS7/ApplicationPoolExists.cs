using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Checks whether an application pool exists in the IIS7 service.
    /// </summary>
    public sealed class ApplicationPoolExists : BaseIis7Action
    {
        const string PropertyName = "Name";
        const string PropertyAppPoolExistsVariableName = "AppPoolExistsVariableName";

        #region Properties

        private string Name
        {
            get { return ExpandProperty(PropertyName); }
        }

        private string AppPoolExistsVariableName
        {
            get { return ExpandProperty(PropertyAppPoolExistsVariableName); }
        }

        #endregion

        public override void Validate()
        {}

        /// <summary>
        /// Returns true whether or not the pool exists; only a failed connection makes the step
        /// fail.
        /// </summary>
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            //Test if the application pool exists
            bool appPoolExists = API.ApplicationPool.Exists(Connection, Name);

            if (appPoolExists)
                Context.SendLogMessage(string.Format("Application pool [{0}] exists.", Name), StatusType.info);
            else
                Context.SendLogMessage(string.Format("Application pool [{0}] does not exist exists.", Name), StatusType.info);

            //send the variable which indicates whether or not the app pool exists
            Context.SetVariable(AppPoolExistsVariableName, appPoolExists);
            return true;
        }               
    }
}
