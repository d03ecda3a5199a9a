/*
 * Deletes a virtual directory under an IIS7 site that is chosen either by its numeric index or by
 * its name. `Execute` connects through the base class, finds the site, then finds and deletes the
 * directory by its path. `Validate` reports a missing or unparsable index, a missing name, or a
 * missing path.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;


namespace IIS.Actions.IIS7
{
    public sealed class DeleteVirtualDirectory : BaseIis7Action
    {
        const string PropertyUseWebsiteIndex = "UseWebsiteIndex";
        const string PropertyWebsiteIndex = "WebsiteIndex";
        const string PropertyWebsiteName = "WebsiteName";
        const string PropertyPath = "Path";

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
                // An expanded value of "12" gives 12, while "" or "abc" gives null. A null index
                // makes `Execute` throw a `FormatException` and makes `Validate` report an error.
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
        /// Gets the path of the virtual directory.
        /// </summary>
        private string Path {
            get {
                return ExpandProperty(PropertyPath);
            }
        }

        #endregion

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // An index that does not parse skips the deletion and fails the step.
                if (!UseWebsiteIndex || WebsiteIndex != null)
                {
                    // `WebsiteIndex.Value` is only read when the index is selected, and the
                    // condition above has already ensured it is not null in that case.
                    API.Site startingSite = UseWebsiteIndex ? API.Site.Find(Connection, WebsiteIndex.Value) : API.Site.Find(Connection, WebsiteName);

                    // The path is looked up within the found site's name, and `Delete` runs on
                    // whatever `Find` returns. A failure in either is reported as an error.
                    API.VirtualDirectory.Find(Connection, startingSite.Name, Path).Delete();
                }
                else
                    throw new FormatException("The website's index has either not been provided or the expanded value is not an integer.");

                Context.SendLogMessage("Deleted virtual directory.", StatusType.success);
            }
            catch (Exception ex)
            {
                Context.SendLogMessage("Could not delete virtual directory. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            // The index branch validates the expanded value, while the name branch below checks
            // only the raw property.
            if (UseWebsiteIndex)
            {
                if (WebsiteIndex == null)
                    base.SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
            }
            else
            {
                string name = GetString(PropertyWebsiteName);
                if (string.IsNullOrEmpty(name))
                    base.SendValidationError("Website Name", "The website's name has not been provided.");
            }

            // The directory path is required regardless of whether the site is chosen by index or
            // by name.
            if (string.IsNullOrEmpty(GetString(PropertyPath)))
                base.SendValidationError(PropertyPath, "The virtual directory path must be provided.");
        }
    }
}
