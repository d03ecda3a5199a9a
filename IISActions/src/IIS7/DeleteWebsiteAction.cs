using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    public sealed class DeleteWebsiteAction : BaseIis7Action
    {
        const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        const string PropertyWebsiteIndex = "WebsiteIndex";
        const string PropertyWebsiteName = "WebsiteName";

        #region Properties

        /// <summary>
        /// Indicates whether to use the website index or the website name to identify the website in IIS7.
        /// </summary>
        private bool UseWebsiteIndex {
            get {
                return (bool)GetProperty(PropertyUseWebsiteIndex);
            }
        }

        /// <summary>
        /// Gets the index of the website in IIS7.
        /// </summary>
        private int? WebsiteIndex {
            get {
                int i;
                // With no empty check, null or empty text simply fails to parse and gives null;
                // for example "2" gives 2.
                if (Int32.TryParse(ExpandProperty(PropertyWebsiteIndex), out i))
                    return i;
                return null;
            }
        }

        /// <summary>
        /// Gets the name of the website in IIS7.
        /// </summary>
        private string WebsiteName {
            get {
                return ExpandProperty(PropertyWebsiteName);
            }
        }

        #endregion

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try {
                // An index that does not parse skips the delete and fails the step.
                if (!UseWebsiteIndex || WebsiteIndex != null) {
                    API.Site startingSite = UseWebsiteIndex ? API.Site.Find(Connection, WebsiteIndex.Value) : API.Site.Find(Connection, WebsiteName);
                    // Whether it was found by index or by name, the whole site is deleted.
                    startingSite.Delete();
                } else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");

                Context.SendLogMessage("Website deleted.", StatusType.success);
            } catch (Exception ex) {
                Context.SendLogMessage("Could not delete website. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if(UseWebsiteIndex) {
                if(WebsiteIndex == null)
                    base.SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
            } else {
                string name = GetString(PropertyWebsiteName);
                if (string.IsNullOrEmpty(name))
                    base.SendValidationError("Website Name", "The website's name has not been provided.");
            }
        }
    }
}
