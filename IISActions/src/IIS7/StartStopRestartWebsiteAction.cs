using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Action for starting, stopping or restarting a website.
    /// </summary>
    public sealed class StartStopRestartWebsiteAction : BaseIis7Action
    {
        /// <summary>
        /// The select action to be performed on the website.
        /// </summary>
        private enum Action
        {
            /// <summary>
            /// Starts the website.
            /// </summary>
            Start,
            /// <summary>
            /// Stops the website.
            /// </summary>
            Stop,
            /// <summary>
            /// Restarts the website.
            /// </summary>
            Restart
        }

        private const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        private const string PropertyWebsiteIndex = "WebsiteIndex";
        private const string PropertyWebsiteName = "WebsiteName";
        private const string PropertyAction = "WebsiteAction";

        private bool UseWebsiteIndex => (bool)GetProperty(PropertyUseWebsiteIndex);

        /// <summary>
        /// A blank or non-integer expanded value yields null rather than throwing, so Validate can
        /// report it and Execute can skip the lookup.
        /// </summary>
        private int? WebsiteIndex => int.TryParse(ExpandProperty(PropertyWebsiteIndex), out int value) ? value : (int?)null;
        
        private string WebsiteName => ExpandProperty(PropertyWebsiteName);

        private Action WebsiteAction => (Action)GetProperty(PropertyAction);

        /// <summary>
        /// The action to perform when this custom action is executed.
        /// </summary>
        /// <returns>True if the action was executed without errors, false otherwise.</returns>
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // When the index is chosen but unusable, nothing is done and the step fails;
                // Validate reports that case too.
                if (!UseWebsiteIndex || WebsiteIndex != null)
                {
                    // Both Find overloads throw ManagementException when nothing matches, which
                    // the catch below turns into a logged error and a false result.
                    Site website = UseWebsiteIndex
                        ? Site.Find(Connection, WebsiteIndex.Value)
                        : Site.Find(Connection, WebsiteName);

                    // An enum value outside the three cases falls through silently and still
                    // counts as success.
                    switch (WebsiteAction)
                    {
                        case Action.Start:
                            website.Start();
                            Context.SendLogMessage("Website started.", StatusType.success);
                            break;
                        case Action.Stop:
                            website.Stop();
                            Context.SendLogMessage("Website stopped.", StatusType.success);
                            break;
                        case Action.Restart:
                            website.Restart();
                            Context.SendLogMessage("Website restarted.", StatusType.success);
                            break;
                    }
                }
                else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");
            }
            catch (Exception exception)
            {
                // WebsiteAction is read again here, so the log names the requested action even
                // when the failure came from the lookup.
                Context.SendLogMessage($"Could not {WebsiteAction} website. {exception.Message}", StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (UseWebsiteIndex)
            {
                if (WebsiteIndex == null)
                    SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
            }
            else if (string.IsNullOrEmpty(GetString(PropertyWebsiteName)))
            {
                SendValidationError("Website Name", "The website's name has not been provided.");
            }
        }
    }
}
