using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Deletes an application in IIS7.
    /// </summary>
    public sealed class DeleteApplication : BaseIis7Action
    {
        const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        const string PropertyWebsiteIndex = "WebsiteIndex";
        const string PropertyWebsiteName = "WebsiteName";
        const string PropertyPath = "Path";

        #region Properties

        /// <summary>
        /// Indicates whether to use the website index or the website name to identify the website in IIS7.
        /// </summary>
        private bool UseWebsiteIndex { get { return (bool) GetProperty(PropertyUseWebsiteIndex); } }

        /// <summary>
        /// Gets the index of the website in IIS7.
        /// </summary>
        private int? WebsiteIndex {
            get {
                int i;
                // Empty and non-numeric values both give null; for example "12" gives 12 and "abc"
                // gives null.
                if (!string.IsNullOrEmpty(ExpandProperty(PropertyWebsiteIndex)) && Int32.TryParse(ExpandProperty(PropertyWebsiteIndex), out i))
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

        /// <summary>
        /// Gets the Application path.
        /// </summary>
        private string Path {
            get {
                return ExpandProperty(PropertyPath);
            }
        }

        #endregion

        /// <summary>
        /// The site is found by index or by name, and the application is then found by path within
        /// that site.
        /// </summary>
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try {
                // When the index is selected but does not parse, nothing is deleted and the step
                // fails.
                if (!UseWebsiteIndex || WebsiteIndex != null) {
                    API.Site startingSite = UseWebsiteIndex ? API.Site.Find(Connection, WebsiteIndex.Value) : API.Site.Find(Connection, WebsiteName);

                    // The site is looked up again by its resolved name, so an index and a name
                    // both end in a name lookup.
                    API.Application application = API.Application.Find(Connection, startingSite.Name, Path);

                    application.Delete();
                } else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");

                Context.SendLogMessage(string.Format("Application with path '{0}' has been deleted.", Path), StatusType.success);
            } catch (Exception ex) {
                Context.SendLogMessage(string.Format("Could not delete the application. {0}", ex.Message), StatusType.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validation reads the raw website name and path, so a value that expands to empty still
        /// passes.
        /// </summary>
        public override void Validate()
        {
            if (UseWebsiteIndex) {
                if (WebsiteIndex == null)
                    base.SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
            } else {
                string name = GetString(PropertyWebsiteName);
                if (string.IsNullOrEmpty(name))
                    base.SendValidationError("Website Name", "The website's name has not been provided.");
            }

            string appPath = GetString(PropertyPath);
            if (string.IsNullOrEmpty(appPath))
                base.SendValidationError(PropertyPath, "The application path must be provided.");
        }
    }
}
