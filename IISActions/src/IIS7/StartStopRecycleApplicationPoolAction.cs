/*
 * Finds an IIS7 application pool by its expanded name and starts, stops or recycles it according
 * to the `Action` property. Each branch logs success. Any exception is logged with the chosen
 * action and makes the step return false. `Validate` only requires the raw name to be non-empty.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Starts, stops or recycles an application pool.
    /// </summary>
    public sealed class StartStopRecycleApplicationPoolAction : BaseIis7Action
    {
        const string PropertyName = "Name";
        const string PropertyAction = "Action";

        #region Properties

        string Name { get { return ExpandProperty(PropertyName); } }

        /// <summary>
        /// The stored property value is cast straight to the `Action` enum.
        /// </summary>
        Action Action { get { return (Action)GetProperty(PropertyAction); } }

        #endregion

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                //find the application pool
                API.ApplicationPool applicationPool = API.ApplicationPool.Find(Connection, Name);

                // There is no default branch, so any other `Action` value performs nothing and
                // logs nothing, yet the step still returns true.
                switch (this.Action)
                {
                    case Action.Start:
                        applicationPool.Start();
                        Context.SendLogMessage("Application pool started.", StatusType.success);
                        break;

                    case Action.Stop:
                        applicationPool.Stop();
                        Context.SendLogMessage("Application pool stopped.", StatusType.success);
                        break;

                    case Action.Recycle:
                        applicationPool.Recycle();
                        Context.SendLogMessage("Application pool recycled.", StatusType.success);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The enum's name, such as "Stop", is inserted into the error message.
                Context.SendLogMessage(string.Format("Could not '{0}' the application pool. {1}", this.Action, ex.Message), StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(GetString(PropertyName)))
                base.SendValidationError(PropertyName, "The name of the application pool must be provided.");
        }
    }
}
