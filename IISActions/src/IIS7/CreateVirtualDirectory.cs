using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Creates a virtual directory under an application within a site chosen by index or by name.
    /// </summary>
    public sealed class CreateVirtualDirectory : BaseIis7Action
    {
        const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        const string PropertyWebsiteIndex = "WebsiteIndex";
        const string PropertyWebsiteName = "WebsiteName";
        const string PropertyPath = "Path";
        const string PropertyApplicationPath = "ApplicationPath";
        const string PropertyPhysicalPath = "PhysicalPath";
        const string PropertyAllowSubDirConfig = "AllowSubDirConfig";

        #region Properties

        /// <summary>
        /// Indicates whether to use the website index or the website name to identify the website in IIS7.
        /// </summary>
        private bool UseWebsiteIndex { get { return (bool)GetProperty(PropertyUseWebsiteIndex); } }

        /// <summary>
        /// Gets the index of the website in IIS7.
        /// </summary>
        private int? WebsiteIndex {
            get {
                int i;
                // Empty and non-numeric text both give null; for example "5" gives 5.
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
        /// Gets the Virtual Directory path.
        /// </summary>
        private string Path {
            get {
                return ExpandProperty(PropertyPath);
            }
        }

        /// <summary>
        /// Gets the Application path.
        /// </summary>
        private string ApplicationPath {
            get {
                return ExpandProperty(PropertyApplicationPath);
            }
        }

        /// <summary>
        /// Gets the physical path of the virtual directory.
        /// </summary>
        private string PhysicalPath {
            get {
                return ExpandProperty(PropertyPhysicalPath);
            }
        }

        /// <summary>
        /// Gets a vlue indicating whether to allow sub directory configuration.
        /// </summary>
        private bool AllowSubDirConfig {
            get {
                return (bool)GetProperty(PropertyAllowSubDirConfig);
            }
        }

        #endregion

        /// <summary>
        /// Resolves the site, creates the directory under the given application path, sets
        /// AllowSubDirConfig and commits.
        /// </summary>
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try {
                // An index that does not parse skips the creation and fails the step.
                if (!UseWebsiteIndex || WebsiteIndex != null) {
                    API.Site startingSite = UseWebsiteIndex ? API.Site.Find(Connection, WebsiteIndex.Value) : API.Site.Find(Connection, WebsiteName);

                    // The directory is created within the site's resolved name, whatever way the
                    // site was chosen.
                    API.VirtualDirectory vdirectory = API.VirtualDirectory.Create(Connection, startingSite.Name, Path, ApplicationPath, PhysicalPath);
                    vdirectory.AllowSubDirConfig = AllowSubDirConfig;
                    // AllowSubDirConfig is saved only by this commit.
                    vdirectory.CommitChanges();
                } else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");

                Context.SendLogMessage("Created new virtual directory.", StatusType.success);
            } catch (Exception ex) {
                Context.SendLogMessage("Could not create new virtual directory. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The path and application path are checked before expansion; PhysicalPath is not checked.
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

            string vdirectory = GetString(PropertyPath);
            if (string.IsNullOrEmpty(vdirectory))
                base.SendValidationError(PropertyPath, "The virtual directory path must be provided.");

            string appPath = GetString(PropertyApplicationPath);
            if (string.IsNullOrEmpty(appPath))
                base.SendValidationError("Application Path", "The application path must be provided.");
        }
    }
}
