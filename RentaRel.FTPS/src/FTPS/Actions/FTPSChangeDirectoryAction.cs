/*
 * Implements an action that changes the connection's remote working directory to a configured,
 * expanded path. OnExecute rejects an empty value before touching the connection, reports progress
 * and outcome through SendMessage, and turns every exception into a false result instead of
 * letting it escape. OnValidate checks the same property when the action is configured.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Change FTP(S) Remote Directory.
    /// </summary>
    internal sealed class FTPSChangeDirectoryAction : FTPSBaseAction
    {
        #region Constants
        private const string Property_Directory = "Directory";
        #endregion

        #region Properties
        private string Directory
        {
            get
            {
                // Expanded anew on every read, so each of OnExecute's three reads of Directory
                // calls ExpandProperty again.
                return base.ExpandProperty(Property_Directory);
            }
        }

        public override string ActionName
        {
            get
            {
                return "FTPS Change Directory";
            }
        }
        #endregion


        #region Methods
        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            if (String.IsNullOrEmpty(Directory))
            {
                SendMessage("Directory value is empty.", MessageType.Error);
                return false;
            }

            try
            {
                SendMessage("Changing remote directory to '{0}'...", Directory);
                ConnectionObject.ChangeDirectory(Directory);
                SendMessage("Changed directory successfully.", MessageType.Complete);
                return true;
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
                // A rejected server reply is reported with the connection's last reply text rather
                // than the exception message. This catch must stay ahead of the general one below,
                // since C# rejects a derived catch after its base.
                SendMessage("Directory change failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Directory change failed. " + ex.Message, MessageType.Error);
                return false;
            }
        }


        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            // Checks the value from GetString, not the expanded Directory that OnExecute tests.
            if (String.IsNullOrEmpty(GetString(Property_Directory)))
                SendValidationError(Property_Directory, "You must specify a directory to change to.");
        }
        #endregion
    } // FTPSChangeDirectoryAction
} // RentaRel.FTPS.Actions
