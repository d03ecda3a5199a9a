/*
 * Creates an IIS7 application pool once the base class has connected. It sets the pipeline mode
 * and the 32-bit flag, optionally writes a process identity through the pool's WMI `processModel`
 * object, and sets the framework version when one is given. These changes are followed by a single
 * `CommitChanges` call. Any exception is logged as an error and the step returns false.
 */
using System;
using System.Management;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;


namespace IIS.Actions.IIS7
{
    /// <summary>
    /// Creates an application pool in the IIS7 service.
    /// </summary>
    public sealed class CreateApplicationPool : BaseIis7Action
    {
        const string PropertyName = "Name";
        const string PropertyAutoStart = "AutoStart";
        const string PropertyPipelineMode = "PipelineMode";
        const string PropertyFrameworkVersion = "FrameworkVersion";
        const string PropertyEnable32BitAppOnWin64 = "Enable32BitAppOnWin64";
        const string PropertySetIdentity = "SetIdentity";
        const string PropertyIdentityType = "IdentityType";
        const string PropertyIdentityUserName = "IdentityUserName";
        const string PropertyIdentityPassword = "IdentityPassword";

        #region Properties

        private string Name
        {
            get { return ExpandProperty(PropertyName); }
        }

        private bool AutoStart
        {
            get { return (bool)GetProperty(PropertyAutoStart); }
        }

        private string FrameworkVersion
        {
            get { return ExpandProperty(PropertyFrameworkVersion); }
        }

        /// <summary>
        /// The stored property value is cast straight to the API enum. The boolean and integer
        /// properties nearby are likewise cast from the raw property objects.
        /// </summary>
        private API.PipelineMode PipelineMode
        {
            get { return (API.PipelineMode)GetProperty(PropertyPipelineMode); }
        }

        private bool Enable32BitAppOnWin64
        {
            get { return (bool)GetProperty(PropertyEnable32BitAppOnWin64); }
        }

        private bool SetIdentity
        {
            get { return (bool)GetProperty(PropertySetIdentity); }
        }

        /// <summary>
        /// This is compared as an integer against `ProcessModelIdentityType.SpecificUser` and also
        /// written as-is into `identityType`.
        /// </summary>
        private int IdentityType
        {
            get { return (int)GetProperty(PropertyIdentityType); }
        }

        /// <summary>
        /// The identity user name and password are read raw with `GetProperty`, so they are neither
        /// expanded nor decrypted, unlike `Name` and `FrameworkVersion`.
        /// </summary>
        private string IdentityUserName
        {
            get { return (string)GetProperty(PropertyIdentityUserName); }
        }

        private string IdentityPassword
        {
            get { return (string)GetProperty(PropertyIdentityPassword); }
        }

        #endregion
        

        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // The pool is created with the `AutoStart` flag. The remaining settings are
                // applied to this object before the one `CommitChanges` call at the end.
                API.ApplicationPool applicationPool = API.ApplicationPool.Create(Connection, Name, AutoStart);
                applicationPool.PipelineMode = PipelineMode;
                applicationPool.Enable32BitAppOnWin64 = Enable32BitAppOnWin64;

                //Set the new application pool's identity username or password.
                if (SetIdentity)
                {
                    //set the specified identity on the new application pool
                    ManagementBaseObject processModel = (ManagementBaseObject)applicationPool.ApplicationPoolObject.GetPropertyValue("processModel");
                    // `processModel` is an embedded WMI object. Edits to it are written back to
                    // the pool object by the `SetPropertyValue` call after this block.
                    processModel.SetPropertyValue("identityType", IdentityType);

                    // The user name and password are only sent for the specific-user identity
                    // type. Every other type sets just `identityType`.
                    if (IdentityType == (int)API.ProcessModelIdentityType.SpecificUser)
                    {
                        processModel.SetPropertyValue("userName", IdentityUserName);
                        processModel.SetPropertyValue("password", IdentityPassword);
                    }

                    applicationPool.ApplicationPoolObject.SetPropertyValue("processModel", processModel);
                }

                // A null or empty version leaves the framework version the pool received at
                // creation.
                if (!String.IsNullOrEmpty(FrameworkVersion))
                    applicationPool.FrameworkVersion = FrameworkVersion;
                applicationPool.CommitChanges();

                Context.SendLogMessage(string.Format("Created new application pool with name '{0}'.", Name), StatusType.success);
            }
            catch (Exception ex)
            {
                // The exception message is appended so the log shows which step failed.
                Context.SendLogMessage("Could not create the new application pool. " + ex.Message, StatusType.error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            // The raw, unexpanded name is checked here, so a name that expands to an empty string
            // still passes validation.
            if (string.IsNullOrEmpty(GetString(PropertyName)))
                base.SendValidationError(PropertyName, "The new application pool's name must be provided.");
        }
    }
}
