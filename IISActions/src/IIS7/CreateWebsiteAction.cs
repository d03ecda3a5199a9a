/*
 * Creates an IIS7 website with a single binding built from the address, port, host header and
 * protocol properties. It first checks for an existing site with the same name. If one exists, it
 * logs an error without touching it and returns the `IgnoreFailureIfExists` setting. After
 * creating the site, it optionally moves the site's root application "/" into an existing
 * application pool. Exceptions are logged and make the step return false.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    public sealed class CreateWebsiteAction : BaseIis7Action
    {
        const string PropertyName = "Name";
        const string PropertyPath = "Path";
        const string PropertyAutoStart = "AutoStart";
        const string PropertyAddress = "Address";
        const string PropertyPort = "Port";
        const string PropertyHostHeader = "HostHeader";
        const string PropertyProtocol = "Protocol";
        const string PropertyIgnoreFailureIfExists = "IgnoreFailureIfExists";
        const string PropertyApplicationPool = "ApplicationPool";

        #region Properties

        public string Name {
            get {
                return ExpandProperty(PropertyName);
            }
        }

        public string Path {
            get {
                return ExpandProperty(PropertyPath);
            }
        }

        public bool AutoStart {
            get {
                return (bool)GetProperty(PropertyAutoStart);
            }
        }

        public string Address {
            get {
                return ExpandProperty(PropertyAddress);
            }
        }

        /// <summary>
        /// Returns null when the expanded text is empty or not an integer: "8080" gives 8080, while
        /// "80a" gives null. A null port is passed to `Bindings.Create` unchanged.
        /// </summary>
        public int? Port {
            get {
                int i;
                if (!string.IsNullOrEmpty(ExpandProperty(PropertyPort)) && Int32.TryParse(ExpandProperty(PropertyPort), out i))
                    return i;
                return null;
            }
        }

        public string HostHeader {
            get {
                return ExpandProperty(PropertyHostHeader);
            }
        }

        public string Protocol {
            get {
                return ExpandProperty(PropertyProtocol);
            }
        }

        /// <summary>
        /// This decides what `Execute` returns when a site with the same name already exists.
        /// </summary>
        public bool IgnoreFailureIfExists {
            get {
                return (bool)GetProperty(PropertyIgnoreFailureIfExists);
            }
        }

        public string ApplicationPoolName {
            get {
                return ExpandProperty(PropertyApplicationPool);
            }
        }

        #endregion

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try {
                Context.SendLogMessage("Checking if website already exists.", StatusType.info);
                // The existence check runs before any binding or site is created, so an existing
                // site is never modified. The error is logged even when the returned value is
                // true.
                if (API.Site.Exists(Connection, Name)) {
                    Context.SendLogMessage("Website has not been created as an existing site exists with the same name already exists.", StatusType.error);
                    return IgnoreFailureIfExists;
                }

				//create the default http binding
				Context.SendLogMessage("Creating binding...", StatusType.info);
				// The binding is built first because `Site.Create` takes it as an argument.
				API.Bindings bindings = API.Bindings.Create(Connection, Address, Port, HostHeader, Protocol);

                Context.SendLogMessage("Creating website...", StatusType.info);
                // From here on a failure leaves the new site in place, because nothing below
                // removes it.
                API.Site.Create(Connection, Name, Path, AutoStart, bindings); 

                //if an application pool name was provided then use it
                if (!String.IsNullOrEmpty(ApplicationPoolName)) {
                    // When the named pool does not exist, the step fails, and the new site is left
                    // in place.
                    if (API.ApplicationPool.Exists(Connection, ApplicationPoolName)) {
                        Context.SendLogMessage("Updating website to use application already in existance.", StatusType.info);

                        //update the defalt application to use the application pool belonging to the new website
                        API.Application app = API.Application.Find(Connection, Name, "/");
                        // The root application "/" of the new site gets the named pool, and
                        // `CommitChanges` persists the assignment.
                        app.ApplicationPool = ApplicationPoolName;
                        app.CommitChanges();

                        Context.SendLogMessage(string.Format("Website '{0}' created under Application Pool '{1}'.", Name, ApplicationPoolName), StatusType.success);
                    } else {
                        Context.SendLogMessage(string.Format("Website '{0}' has been created, but Application Pool '{1}' does not exist.", Name, ApplicationPoolName), StatusType.error);
                        // The site stays created, but the step still reports failure.
                        return false;
                    }
                } else
                    Context.SendLogMessage("Website created.", StatusType.success);
            } catch (Exception ex) {
                // This also catches failures from creating the binding, creating the site or
                // assigning the pool. Only in the binding case has nothing been created.
                Context.SendLogMessage("Could not create new website. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            // Only the raw name and path are required. The port is not checked here, so an
            // unparsable port only shows up when the binding is created.
            if (string.IsNullOrEmpty(GetString(PropertyName)))
                base.SendValidationError(PropertyName, "The name of the new website must be provided.");

            if (string.IsNullOrEmpty(GetString(PropertyPath)))
                base.SendValidationError(PropertyPath, "The physical path of the new website must be provided");
        }
    }
}
