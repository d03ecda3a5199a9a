/*
 * Uploads local files over an FTPS connection. It either sends a listed set of files into the
 * current remote folder or sends a file set that keeps its folder layout. OnExecute resets the
 * per-run counters, GetUploadList resolves the files and sums their sizes, and UploadFileList or
 * UploadFileSet then uploads them in order. The counters are shared with OnProgressChanged, which
 * turns them into throttled speed and percentage reports, so the reset must come before any upload
 * starts. A failure either stops the run or, with IgnoreFailures set, is logged as a warning and
 * its size is dropped from the total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Uploads a list of files or files found in a <see cref="FileSet"/>.
    /// </summary>
    internal sealed class FTPSUploadFilesAction : FTPSBaseAction
    {
        /// <summary>
        /// Placeholders 0 and 1 take the speed and its unit, 2 and 3 the bytes moved so far, and 4
        /// and 5 the total size.
        /// </summary>
        private const string ProgressFormatString = "Upload Speed : {0:0.00} {1}/s - {2:0.00} {3} / {4:0.00} {5} Transfered";

        private const string Property_UploadFiles = "UploadFiles";
        private const string Property_FileList = "FileList";
        private const string Property_FileSet = "FileSet";
        private const string Property_IgnoreFailures = "IgnoreFailures";
        private const string Property_FailIfNoUploads = "FailIfNoUploads";

        private int _fileCount;
        private int _filesUploaded;
        /// <summary>
        /// Sum of the sizes of the files to upload. Each ignored failure reduces it, so the
        /// percentage can still reach 100.
        /// </summary>
        private long _totalUploadSize;
        /// <summary>
        /// Bytes of files fully uploaded. Progress reports add the event's e.Current to this value.
        /// </summary>
        private long _totalBytesUploaded;
        /// <summary>
        /// Time of the last progress report, used to space reports at least half a second apart.
        /// </summary>
        private DateTime _lastProgressEvent;
        /// <summary>
        /// Start of the run. Speed is the bytes moved divided by the seconds since this moment.
        /// </summary>
        private DateTime _uploadStart;


        private bool UploadFiles
        {
            get
            {
                return (bool)GetProperty(Property_UploadFiles);
            }
        }


        private string FileSet
        {
            get
            {
                return base.ExpandProperty(Property_FileSet);
            }
        }


        private bool IgnoreFailures
        {
            get
            {
                return (bool)GetProperty(Property_IgnoreFailures);
            }
        }


        private bool FailIfNoUploads
        {
            get
            {
                return (bool)GetProperty(Property_FailIfNoUploads);
            }
        }


        public override string ActionName
        {
            get
            {
                return "FTPS Upload Files";
            }
        }


        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            _fileCount = 0;
            _filesUploaded = 0;
            _totalUploadSize = 0;
            _totalBytesUploaded = 0;
            // Setting this to now holds back the first report for half a second. With the start
            // time below, it also keeps the elapsed time in the speed calculation positive, so
            // that calculation never divides by zero.
            _lastProgressEvent = DateTime.Now;
            _uploadStart = DateTime.Now;

            // Must run after the reset above, since it adds to _totalUploadSize.
            var UploadList = GetUploadList();
            var sizeItem = new SizeItem(_totalUploadSize);
            // An initial report at zero speed and zero percent shows the total before any byte
            // moves.
            Context.SendProgressMessage(String.Format(ProgressFormatString, 0, "B", 0, "B", sizeItem.Size, sizeItem.UnitAsString), 0);
            SendMessage("Uploading files...");

            if (UploadFiles)
            {
                if (!UploadFileList(ConnectionObject, UploadList))
                    return false;
            }
            else
            {
                if (!UploadFileSet(ConnectionObject, UploadList))
                    return false;
            }

            // Reached only when no failure stopped the run. The count is zero when the list was
            // empty or every failure was ignored.
            if (FailIfNoUploads && _filesUploaded == 0)
            {
                SendMessage("No files were uploaded", MessageType.Error);
                return false;
            }
            
            SendMessage("Upload files completed successfully", MessageType.Complete);
            return true;
        }


        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            var FileList = GetString(Property_FileList);
            var Fileset = GetString(Property_FileSet);

            // Only the property for the selected mode is checked; the other may be empty.
            if (UploadFiles)
            {
                if (String.IsNullOrEmpty(FileList))
                    SendValidationError("Upload Files", "No files specified to upload.");
            }
            else
            {
                if (String.IsNullOrEmpty(Fileset))
                    SendValidationError("Upload FileSet", "No FileSet specified to upload.");
            }
        }


        protected override void OnProgressChanged(object Sender, ProgressChangedEventArgs e)
        {
            base.OnProgressChanged(Sender, e);

            // Only send progress event every half second.
            var diffSpan = DateTime.Now - _lastProgressEvent;

            if (diffSpan.TotalSeconds < 0.5)
                return;

            // The current file's count is added to the bytes of files already finished. For
            // example, 800 finished bytes plus 300 of the current file gives 1100.
            var amountTransfered = e.Current + _totalBytesUploaded;

            var timeDiff = (DateTime.Now - _uploadStart);
            // Average speed over the whole run, in bytes per second. For example, 1100 bytes after
            // 2 seconds gives 550.
            var speed = amountTransfered / timeDiff.TotalSeconds;
            // Percent is taken against the running total size, which shrinks when ignored failures
            // are subtracted; for example 300 of 1200 bytes gives 25. Nothing to send is all sent.
            var percent = _totalUploadSize > 0 ? ((double)amountTransfered / (double)_totalUploadSize) * 100 : 100;
            // Away-from-zero rounding turns 24.5 into 25, where the default banker's rounding
            // would give 24.
            percent = Math.Round(percent, MidpointRounding.AwayFromZero);
            var progress = Convert.ToInt32(percent);

            // SpeedItem and SizeItem supply the scaled values and unit texts that fill the format
            // string.
            var speedItem = new SpeedItem(speed);
            var sizeItem = new SizeItem(amountTransfered);
            var totalSize = new SizeItem(_totalUploadSize);
             
            string progressMessage = String.Format(ProgressFormatString, speedItem.Speed,
                                                    speedItem.UnitAsString, sizeItem.Size, sizeItem.UnitAsString,
                                                    totalSize.Size, totalSize.UnitAsString);

            Context.SendProgressMessage(progressMessage, progress);
            // Reset only after a report is actually sent, so skipped events don't push the next
            // report back.
            _lastProgressEvent = DateTime.Now;
        }


        private List<UploadItem> GetUploadList()
        {
            var uploadList = new List<UploadItem>();

            if (UploadFiles)
            {
                var files = Properties.get_PropertyAsStrings(Property_FileList);
                if (files != null)
                {
                    // List mode: each entry is expanded, trimmed and skipped when blank. A missing
                    // file gives a warning and is left out of both the list and the total.
                    for (var i = 0; i < files.Count; i++)
                    {
                        var filename = ExpandExpression(files.get_Strings(i));
                        long fileSize = -1;

                        filename = filename.Trim();
                        // Only the file name is kept as the remote name, so listed files all land
                        // in the current remote folder. Two files with the same name target the
                        // same remote file.
                        var name = Path.GetFileName(filename);

                        if (!String.IsNullOrEmpty(filename))
                        {
                            if (!File.Exists(filename))
                            {
                                SendMessage(String.Format("File '{0}' does not exist.", filename), MessageType.Warning);
                                continue;
                            }

                            fileSize = new FileInfo(filename).Length;
                            uploadList.Add(new UploadItem(filename, name, "", fileSize));

                            _fileCount++;
                            _totalUploadSize += fileSize;
                        }
                    }
                }
            }
            else
            {
                var fileSet = GetFileSet(FileSet);

                if (fileSet != null)
                {
                    var baseDir = fileSet.ExpandedBaseDirectory;
                    for (var i = 0; i < fileSet.Count; i++)
                    {
                        var filename = fileSet.get_FileName(i);
                        var name = Path.GetFileName(filename);
                        // Replace removes every occurrence of the base directory text. For base
                        // C:\Src and file C:\Src\a\b.txt it leaves \a\b.txt.
                        var relativePath = filename.Replace(baseDir, string.Empty);
                        long fileSize = -1;

                        // A file missing on disk is skipped here without a message, unlike list
                        // mode.
                        if (File.Exists(filename))
                        {
                            fileSize = new FileInfo(filename).Length;
                            uploadList.Add(new UploadItem(filename, name, relativePath, fileSize));
                        }
                    }

                    // The count and total come from the whole file set, including any file skipped
                    // above.
                    _fileCount = fileSet.Count;
                    _totalUploadSize = (long)fileSet.GetTotalSize();
                }
            }
            
            return uploadList;
        }


        private bool UploadFileList(FTPSObject ConnectionObject, List<UploadItem> UploadList)
        {
            foreach (var item in UploadList)
            {
                if (!String.IsNullOrEmpty(item.FullPath))
                {
                    SendMessage(String.Format("Uploading '{0}'...", item.FullPath), MessageType.Activity);

                    try
                    {
                        // Uploaded under its bare file name, relative to the session's current
                        // remote folder.
                        ConnectionObject.UploadFile(item.FullPath, item.Name);
                        // The counters grow only after the call returns, so a failed file adds
                        // nothing to them.
                        _totalBytesUploaded += item.Size;
                        _filesUploaded++;
                    }
                    catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
                    {
                        if (IgnoreFailures)
                        {
                            SendMessage(String.Format("Failed to upload file '{0}'. {1}", item.FullPath, ConnectionObject.GetLastReply()), MessageType.Warning);
                            // Removing the failed size keeps 100 percent reachable. With three
                            // 400-byte files and one failure, the total drops from 1200 to 800.
                            _totalUploadSize -= item.Size;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to upload file '{0}'. {1}", item.FullPath, ConnectionObject.GetLastReply()), MessageType.Error);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IgnoreFailures)
                        {
                            SendMessage(String.Format("Failed to upload '{0}'. {1}", item.FullPath, ex.Message), MessageType.Warning);
                            _totalUploadSize -= item.Size;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to upload '{0}'. {1}", item.FullPath, ex.Message), MessageType.Error);
                            return false;
                        }
                    }
                }
            }

            return true;
        }


        private bool UploadFileSet(FTPSObject ConnectionObject, List<UploadItem> UploadList)
        {
            // Captured once before any folder changes, so every target path is built from the same
            // base.
            var StartDirectory = ConnectionObject.GetCurrentDirectory();

            foreach (var item in UploadList)
            {
                // filePath drives folder creation relative to the current folder, while targetPath
                // puts the start directory in front for the upload itself.
                var filePath = FTPSCommon.LocalRelativeToRemote(item.RelativePath, true);
                var targetPath = FTPSCommon.LocalRelativeToRemote(StartDirectory + item.RelativePath, true);

                try
                {
                    // Remote folders must exist before the upload; CreateSubDirectories returns to
                    // this directory when done, and a folder it can't make fails this file.
                    CreateSubDirectories(ConnectionObject, filePath);

                    SendMessage("Uploading {0}....", item.FullPath);
                    ConnectionObject.UploadFile(item.FullPath, targetPath);
                    _totalBytesUploaded += item.Size;
                    _filesUploaded++;
                }
                catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
                {
                    if (IgnoreFailures)
                    {
                        SendMessage(String.Format("Failed to upload file '{0}'. {1}", item.FullPath, ConnectionObject.GetLastReply()), MessageType.Warning);
                        _totalUploadSize -= item.Size;
                    }
                    else
                    {
                        SendMessage(String.Format("Failed to upload file '{0}'. {1}", item.FullPath, ConnectionObject.GetLastReply()), MessageType.Error);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (IgnoreFailures)
                    {
                        SendMessage(String.Format("Failed to upload '{0}'. {1}", item.FullPath, ex.Message), MessageType.Warning);
                        _totalUploadSize -= item.Size;
                    }
                    else
                    {
                        SendMessage(String.Format("Failed to upload '{0}'. {1}", item.FullPath, ex.Message), MessageType.Error);
                        return false;
                    }
                }

            }

            return true;
        }


        /// <summary>
        /// Walks down the folder part of FilePath, creating each folder and entering it, then
        /// climbs back up as many levels as it entered.
        /// </summary>
        private void CreateSubDirectories(FTPSObject ConnectionObject, string FilePath)
        {
            // Splitting on '/' and dropping empty parts turns /a/b/c.txt into a, b and c.txt, and
            // the next line drops c.txt. A path with no parts makes RemoveAt throw, which the
            // caller reports as a failed upload.
            var pathElements = new List<string>(FilePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            pathElements.RemoveAt(pathElements.Count - 1); // remove filename
            var count = 0;

            try
            {
                foreach (var item in pathElements)
                {
                    try
                    {
                        ConnectionObject.CreateDirectory(item);
                    }
                    catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError ex)
                    {
                        // Reply code 550 lets the walk go on. Any other rejected reply is rethrown
                        // to the caller after the finally block climbs back out.
                        if (ex.ErrorCode != 550) // folder may already exist.
                            throw;
                    }


                    try
                    {
                        ConnectionObject.ChangeDirectory(item);
                        // Only a folder that was entered is climbed back out of.
                        count++;
                    }
                    catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError ex)
                    {
                        // A 550 from ChangeDirectory is swallowed, and the walk carries on with
                        // the next folder from wherever the session is. Other rejected replies
                        // propagate.
                        if (ex.ErrorCode != 550)
                            throw;
                    }
                }
            }
            finally
            {
                // change back to the starting directory, also when a folder could not be made.
                while (count > 0)
                {
                    // One level up for each folder entered. For example, after entering a and b,
                    // two calls return to the start.
                    ConnectionObject.ChangeUpDirectory();
                    count--;
                }
            }
        }


        #region Nested Types
        // Item to be uploaded.
        private struct UploadItem
        {
            public string FullPath { get; private set; }
            public string RelativePath { get; private set; }
            public string Name { get; private set; }
            public long Size { get; private set; }


            /// <summary>
            /// Chaining to this() zero-fills the struct so the auto-property setters may be called
            /// in the constructor. List mode passes an empty relative path.
            /// </summary>
            public UploadItem(string Filename, string Name, string RelativePath, long Filesize)
                : this()
            {
                this.FullPath = Filename;
                this.RelativePath = RelativePath;
                this.Name = Name;
                this.Size = Filesize;
            }
        } // UploadItem
        #endregion
    } // FTPSUploadFilesAction
} // RentaRel.FTPS.Actions
