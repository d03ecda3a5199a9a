/*
 * Implements an action that moves the remote working directory one level up and can log the
 * directory reached. Every failure, whether a rejected server reply or any other exception, is
 * reported as an error and yields false, so nothing escapes OnExecute.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Change Remote directory to the parent of the current folder.
    /// </summary>
    internal sealed class FTPSChangeUpDirectoryAction : FTPSBaseAction
    {
        #region Constants
        private const string Property_LogAfterChange = "LogAfterChange";
        #endregion


        #region Properties
        private bool LogAfterChange
        {
            get
            {
                // Unboxing cast: a stored value that is null or not a bool throws here. Because it
                // is read inside OnExecute's try, that shows up as a failed change.
                return (bool)GetProperty(Property_LogAfterChange);
            }
        }


        public override string ActionName
        {
            get
            {
                return "FTPS Change Up Directory";
            }
        }
        #endregion


        #region Methods
        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            try
            {
                ConnectionObject.ChangeUpDirectory();

                // The directory is read back after the move, so the logged value is the new
                // location.
                if (LogAfterChange)
                    SendMessage(ConnectionObject.GetCurrentDirectory(), MessageType.Activity);

                SendMessage("Changed up directory successfully", MessageType.Complete);
                return true;
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
                SendMessage("Change up directory failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Change up directory failed. " + ex.Message, MessageType.Error);
                return false;
            }
        }


        /// <summary>
        /// No properties are required, so nothing is reported.
        /// </summary>
        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
        }
        #endregion
    } // FTPSChangeUpDirectoryAction
} // RentaRel.FTPS.Actions
