namespace RentaRel.FTPS.Utilities
{
    internal static class FTPSCommon
    {
        /// <summary>
        /// Turns a local relative path into a remote one: backslashes become '/', and with FoldSeparators a doubled
        /// '/' (from joining a directory and a path that starts with a separator) becomes one.
        /// </summary>
        public static string LocalRelativeToRemote(string LocalPath, bool FoldSeparators)
        {
            var RemotePath = LocalPath.Replace('\\', '/');

            if (FoldSeparators)
            {
                while (RemotePath.Contains("//"))
                    RemotePath = RemotePath.Replace("//", "/");
            }

            return RemotePath;
        }
    } // FTPSCommon
} // RentaRel.FTPS.Utilities
