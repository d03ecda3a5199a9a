/*
 * Serves as the base for IIS7 actions and reads connection settings from either the global "IIS 7
 * Options" store or the action's own properties. `Execute` installs the context logger and opens
 * the `Connection`, which subclasses use after calling `base.Execute()`. It also offers list
 * providers (website names, website IDs and pool names). These take hostname, username and
 * password as one newline-separated string and open their own connection.
 */
using System;
using System.Collections;
using System.Security;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;

namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Base class for all Installer Actions that work with IIS7.
    /// </summary>
    public abstract class BaseIis7Action : StandardAction
    {
        /// <summary>
        /// The `Options*` keys read from the global store when the matching `UseGlobal*` flag is
        /// set. The `Property*` keys name the per-action properties. The password is stored under
        /// "Token" in both places.
        /// </summary>
        private const string OptionsCategory = "Internet";
        private const string OptionsName = "IIS 7 Options";
        private const string OptionsPropertyHostname = "Hostname";
        private const string OptionsPropertyUsername = "Username";
        private const string OptionsPropertyPassword = "Token";

        private const string PropertyUseGlobalServerSettings = "UseGlobalServerSettings";
        private const string PropertyUseGlobalAuthenticationSettings = "UseGlobalAuthenticationSettings";
        private const string PropertyHostname = "Hostname";
        private const string PropertyUsername = "Username";
        private const string PropertyPassword = "Token";

        /// <summary>
        /// This stays null until `Execute` connects successfully, so subclasses must call
        /// `base.Execute()` before using `Connection`.
        /// </summary>
        Connection _connection;

        #region Properties

        /// <summary>
        /// Gets a value indicating whether to use the global IIS server settings.
        /// </summary>
        protected bool UseGlobalServerSettings { get { return (bool) GetProperty(PropertyUseGlobalServerSettings); } }

        /// <summary>
        /// Gets a value indicating whether to use the global IIS authentication.
        /// </summary>
        protected bool UseGlobalAuthenticationSettings { get { return (bool) GetProperty(PropertyUseGlobalAuthenticationSettings); } }

        /// <summary>
        /// Gets the name of the machine to connect to.
        /// </summary>
        protected string Hostname {
            get {
                // The source is chosen by `UseGlobalServerSettings`. Only a non-empty value is
                // expanded, so null or empty is returned unchanged.
                string result = UseGlobalServerSettings ? base.GetOptionString(OptionsCategory, OptionsName, OptionsPropertyHostname) : base.GetString(PropertyHostname);
                if (!String.IsNullOrEmpty(result))
                    result = base.ExpandExpression(result);
                return result;
            }
        }

        /// <summary>
        /// Gets the username to connect to the Hostname with.
        /// </summary>
        protected string Username {
            get
            {
                // Credentials follow `UseGlobalAuthenticationSettings`, which is independent of
                // the server flag. A global hostname can therefore be combined with per-action
                // credentials, or the reverse.
                string result = UseGlobalAuthenticationSettings ? base.GetOptionString(OptionsCategory, OptionsName, OptionsPropertyUsername) : base.GetString(PropertyUsername);
                if (!String.IsNullOrEmpty(result))
                    result = base.ExpandExpression(result);
                return result;
            }
        }

        /// <summary>
        /// Gets the password to connect to the Hostname with using the Username.
        /// </summary>
        protected string Password
        {
            get
            {
                string result = UseGlobalAuthenticationSettings ? base.GetOptionString(OptionsCategory, OptionsName, OptionsPropertyPassword) : base.GetString(PropertyPassword);
                if (!String.IsNullOrEmpty(result))
                {
                    // The stored value is decrypted through the context first, so expression
                    // expansion runs on the plain text rather than on the encrypted form.
                    result = base.Context.DecryptString(result);
                    result = ExpandExpression(result);
                }
                return result;
            }
        }

        internal Connection Connection
        {
            get { return _connection; }
        }

        #endregion

        public override bool Execute()
        {
            // `Log` holds a single static logger, so this replaces any logger set by an earlier
            // action and routes API-layer messages to this step's context.
            Log.SetLogger(new FBLogAdapter(Context));

            try
            {
                Context.SendLogMessage("Establishing connection to IIS server...", StatusType.info);
                // Any exception from reading the settings, building the secure password or
                // constructing `Connection` is caught below. It is reported as an error and makes
                // `Execute` return false, which subclasses treat as a signal to stop.
                _connection = EstablishConnection();
            }
            catch (Exception ex)
            {
                Context.SendLogMessage("Could not establish connection to IIS server. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Establishs a connection.
        /// </summary>
        private Connection EstablishConnection()
        {
            // The password is copied character by character into a `SecureString`. That string is
            // disposed as soon as the `using` block ends, right after `Connection` is constructed.
            using (var securePassword = new SecureString())
            {
                string insecurePassword = Password;
                for (int i = 0; i < insecurePassword.Length; i++)
                    securePassword.AppendChar(insecurePassword[i]);

                return new Connection(Hostname, Username, securePassword);
            }
        }

        /// <summary>
        /// Gets the names of the websites.
        /// </summary>
        /// <param name="value">The value.</param>
        public object[] GetWebsiteNames(object value)
        {
            // The value is expected to hold hostname, username and password on separate lines,
            // e.g. "web01\nadmin\nsecret". This password is used as given and is neither decrypted
            // nor expanded, unlike the `Password` property.
            string[] values = SplitParameters(value);
            string hostname = values[0];
            string username = values[1];
            string password = values[2];

            ArrayList websites = new ArrayList();

            using (var securePassword = new SecureString())
            {
                foreach(char c in password)
                    securePassword.AppendChar(c);
                Connection connection = new Connection(hostname, username, securePassword);

                // Each site found on that server adds its name to the list.
                foreach(var site in Site.Enumerate(connection))
                {
                    websites.Add(site.Name);
                }
            }

            return websites.ToArray();
        }

        /// <summary>
        /// Gets the indexes of the websites
        /// </summary>
        /// <param name="value">The value.</param>
        public object[] GetWebsiteIndexes(object value)
        {
            string[] values = SplitParameters(value);
            string hostname = values[0];
            string username = values[1];
            string password = values[2];

            ArrayList websites = new ArrayList();

            using (var securePassword = new SecureString())
            {
                foreach(char c in password)
                    securePassword.AppendChar(c);
                Connection connection = new Connection(hostname, username, securePassword);

                foreach(var site in Site.Enumerate(connection))
                {
                    // The site ID is stored as a string, so the list contains values such as "1"
                    // and "2".
                    websites.Add(site.ID.ToString());
                }
            }

            return websites.ToArray();
        }

        public object[] GetApplicationPools(object value)
        {
            string[] values = SplitParameters(value);
            string hostname = values[0];
            string username = values[1];
            string password = values[2];

            ArrayList result = new ArrayList();

            using (var securePassword = new SecureString())
            {
                foreach (char c in password)
                    securePassword.AppendChar(c);
                Connection connection = new Connection(hostname, username, securePassword);

                // This enumerates every application pool on the given server and collects their
                // names.
                foreach (var pool in ApplicationPool.Enumerate(connection))
                {
                    result.Add(pool.Name);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Splits the newline-separated parameter values into an array.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        private string[] SplitParameters(object parameters)
        {
            string param = parameters as string;
            if (param != null)
            {
                // The split is only on "\n" with empty entries kept. So "a\n\nc" yields three
                // items with an empty middle one, and "\r\n" input leaves a trailing "\r" on the
                // first two. The callers index items 0 to 2 directly, so fewer than three items,
                // or a non-string value, makes them throw.
                return param.Split(new string[] { "\n" }, StringSplitOptions.None);
            }
            return new string[0];
        }

    }
}
