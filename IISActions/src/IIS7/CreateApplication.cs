using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Creates a new application in IIS7.
    /// </summary>
    public sealed class CreateApplication : BaseIis7Action
    {
        /// <summary>
        /// Used whenever the ApplicationPool property expands to null or empty.
        /// </summary>
        private const string DefaultApplicationPool = "DefaultAppPool";

        const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        const string PropertyWebsiteIndex = "WebsiteIndex";
        const string PropertyWebsiteName = "WebsiteName";
        const string PropertyPath = "Path";
        const string PropertyPhysicalPath = "PhysicalPath";
        const string PropertyApplicationPool = "ApplicationPool";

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
                // Empty and non-numeric values both give null, for example "3" gives 3 and "x"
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

        /// <summary>
        /// Gets the physical path.
        /// </summary>
        private string PhysicalPath {
            get {
                return ExpandProperty(PropertyPhysicalPath);
            }
        }

        /// <summary>
        /// Gets the name of the application pool to create this new application with.
        /// </summary>
        private string ApplicationPool {
            // An empty pool name falls back to DefaultAppPool, so the application is always given
            // a pool.
            get { 
                string appPool = ExpandProperty(PropertyApplicationPool);
                if (!string.IsNullOrEmpty(appPool))
                    return appPool;
                return DefaultApplicationPool;
            }
        }

        #endregion

        /// <summary>
        /// Resolves the site, creates the application under it, assigns the pool and commits.
        /// </summary>
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try {
                // When the index is selected but unparsable, nothing is created and the step
                // fails.
                if (!UseWebsiteIndex || WebsiteIndex != null) {
                    API.Site startingSite = UseWebsiteIndex ? API.Site.Find(Connection, WebsiteIndex.Value) : API.Site.Find(Connection, WebsiteName);

                    API.Application application = API.Application.Create(Connection, startingSite.Name, Path, PhysicalPath);
                    application.ApplicationPool = ApplicationPool;
                    // The pool assignment takes effect only on this commit; an exception here is
                    // reported as a failed create.
                    application.CommitChanges();
                } else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");

                Context.SendLogMessage(string.Format("Application with path '{0}' has been created.", Path), StatusType.success);
            } catch (Exception ex) {
                Context.SendLogMessage(string.Format("Could not create the new application. {0}", ex.Message), StatusType.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// PhysicalPath and ApplicationPool are not validated; an empty pool falls back to the
        /// default.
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
