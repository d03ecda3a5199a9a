/*
 * Reads and checks the shared FTPS settings held in one options object, found by category
 * "Internet" and name "FTPS Options" through the context passed in. The four getters fetch a
 * single named property as string, integer or boolean and fall back to empty, 0 or false when the
 * context or the options object is null, so callers get a value without null checks of their own.
 * The two validators run at validation time and report every empty required property as a separate
 * error instead of stopping at the first. The public property-name constants are the keys that
 * callers pass into the getters.
 */
using System;

using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Utilities
{
    internal static class FTPSOptionsHelper
    {
        /// <summary>
        /// Category and name together select the options object; every getter and validator uses
        /// this same pair.
        /// </summary>
        private const string OptionsCategory = "Internet";
        private const string OptionsName = "FTPS Options";

        /// <summary>
        /// Property keys for the main server connection settings.
        /// </summary>
        public const string OptionsProp_GlobalServer = "GlobalServer";
        public const string OptionsProp_GlobalPort = "GlobalPort";
        public const string OptionsProp_GlobalUsername = "GlobalUsername";
        public const string OptionsProp_GlobalToken = "GlobalToken";
        public const string OptionsProp_GlobalCertFile = "GlobalCertFile";
        public const string OptionsProp_GlobalCertToken = "GlobalCertToken";
        public const string OptionsProp_GlobalAuthMode = "GlobalAuthMode";
        public const string OptionsProp_GlobalPassiveMode = "GlobalPassiveMode";
        public const string OptionsProp_GlobalImplicitSSL = "GlobalImplicitSSL";
        public const string OptionsProp_GlobalEncryptDataChannel = "GlobalEncryptDataChannel";
        public const string OptionsProp_GlobalAsciiTransferMode = "GlobalAsciiTransferMode";
        public const string OptionsProp_GlobalAllowSelfSigned = "GlobalAllowSelfSigned";
        public const string OptionsProp_GlobalAllowSSL2 = "GlobalAllowSSL2";
        public const string OptionsProp_GlobalAllowSSL3 = "GlobalAllowSSL3";
        public const string OptionsProp_GlobalAllowTLS1 = "GlobalAllowTLS1";
        public const string OptionsProp_GlobalAllowTLS11 = "GlobalAllowTLS11";
        public const string OptionsProp_GlobalAllowTLS12 = "GlobalAllowTLS12";

        /// <summary>
        /// Property keys for the proxy settings, which ValidateProxySettings checks separately from
        /// the server settings.
        /// </summary>
        public const string OptionsProp_GlobalProxyHost = "GlobalProxyHost";
        public const string OptionsProp_GlobalProxyPort = "GlobalProxyPort";
        public const string OptionsProp_GlobalProxyUsername = "GlobalProxyUsername";
        public const string OptionsProp_GlobalProxyToken = "GlobalProxyToken";
        public const string OptionsProp_GlobalProxyType = "GlobalProxyType";

        /// <summary>
        /// Returns the raw stored text, without expression expansion; the result is empty when the
        /// context or options object is missing.
        /// </summary>
        internal static string GetStringProperty(ICustomActionExecuteContext ExecuteContext, string PropertyName)
        {
            string Value = string.Empty;

            if(ExecuteContext != null)
            {
                IOptionsObject Options = ExecuteContext.GetOptionsObject(OptionsCategory, OptionsName);
                if(Options != null)
                    Value = Options.Properties.get_PropertyAsString(PropertyName);
            }

            return Value;
        }

        /// <summary>
        /// Like GetStringProperty, but the stored text is also passed through
        /// ExecuteContext.ExpandExpression before it is returned.
        /// </summary>
        internal static string GetStringPropertyExpanded(ICustomActionExecuteContext ExecuteContext, string PropertyName)
        {
            string Value = string.Empty;

            if(ExecuteContext != null)
            {
                IOptionsObject Options = ExecuteContext.GetOptionsObject(OptionsCategory, OptionsName);
                if(Options != null)
                {
                    Value = Options.Properties.get_PropertyAsString(PropertyName);
                    // Expansion runs only when the options object exists; otherwise the empty
                    // default comes back unexpanded.
                    Value = ExecuteContext.ExpandExpression(Value, false);
                }
            }

            return Value;
        }

        /// <summary>
        /// Returns 0 when the context or options object is missing, so an absent setting cannot be
        /// told apart from a stored zero.
        /// </summary>
        internal static int GetIntegerProperty(ICustomActionExecuteContext ExecuteContext, string PropertyName)
        {
            int Value = 0;
            if(ExecuteContext != null)
            {
                IOptionsObject Options = ExecuteContext.GetOptionsObject(OptionsCategory, OptionsName);
                if(Options != null)
                    Value = Options.Properties.get_PropertyAsInteger(PropertyName);

            }
            return Value;
        }

        /// <summary>
        /// Returns false when the context or options object is missing, the same as a stored false.
        /// </summary>
        internal static bool GetBooleanProperty(ICustomActionExecuteContext ExecuteContext, string PropertyName)
        {
            bool Value = false;
            if(ExecuteContext != null)
            {
                IOptionsObject Options = ExecuteContext.GetOptionsObject(OptionsCategory, OptionsName);
                if(Options != null)
                    Value = Options.Properties.get_PropertyAsBoolean(PropertyName);

            }

            return Value;
        }

        /// <summary>
        /// Sends one validation error for each of server, username, password and certificate file
        /// that is null or empty; with all four blank, four errors are sent. A null context or
        /// missing options object produces no errors at all.
        /// </summary>
        internal static void ValidateServerSettings(ICustomActionValidateContext ValidationContext)
        {
            if(ValidationContext == null)
                return;

            IOptionsObject Options = ValidationContext.GetOptionsObject(OptionsCategory, OptionsName);
            if(Options == null)
                return;

            if(OptionValueIsEmpty(Options, OptionsProp_GlobalServer))
                ValidationContext.SendOptionsValidationError("No FTPS Server provided");
            if (OptionValueIsEmpty(Options, OptionsProp_GlobalUsername))
                ValidationContext.SendOptionsValidationError("No Username provided");
            if (OptionValueIsEmpty(Options, OptionsProp_GlobalToken))
                ValidationContext.SendOptionsValidationError("No Password provided");
            if(OptionValueIsEmpty(Options, OptionsProp_GlobalCertFile))
                ValidationContext.SendOptionsValidationError("No Certificate File provided");
        }

        /// <summary>
        /// Checks the four proxy properties the same way; this only tests for presence and never
        /// checks whether port or type values are valid.
        /// </summary>
        internal static void ValidateProxySettings(ICustomActionValidateContext ValidationContext)
        {
            if(ValidationContext == null)
                return;

            IOptionsObject Options = ValidationContext.GetOptionsObject(OptionsCategory, OptionsName);
            if(Options == null)
                return;

            if(OptionValueIsEmpty(Options, OptionsProp_GlobalProxyHost))
                ValidationContext.SendOptionsValidationError("No Proxy Host provided");
            if(OptionValueIsEmpty(Options, OptionsProp_GlobalProxyUsername))
                ValidationContext.SendOptionsValidationError("No Proxy Username provided");
            if(OptionValueIsEmpty(Options, OptionsProp_GlobalProxyToken))
                ValidationContext.SendOptionsValidationError("No Proxy Password provided");
            // The proxy type is tested through its string form, so any stored non-empty text
            // passes.
            if(OptionValueIsEmpty(Options, OptionsProp_GlobalProxyType))
                ValidationContext.SendOptionsValidationError("No Proxy Type provided");

        }

        /// <summary>
        /// Treats null and empty string alike as "not provided".
        /// </summary>
        private static bool OptionValueIsEmpty(IOptionsObject OptionsObject, string PropertyName)
        {
            return string.IsNullOrEmpty(OptionsObject.Properties.get_PropertyAsString(PropertyName));
        }

    }
}
