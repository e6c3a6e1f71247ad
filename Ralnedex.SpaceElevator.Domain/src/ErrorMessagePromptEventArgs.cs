/*
 * Three event-argument types that carry data between the download logic and its handlers: an
 * error's type and message, a chosen download folder, and available versus required disk space as
 * text. The last two also have writable cancel flags.
 */
using System;

namespace Ralnedex.SpaceElevator.Domain
{
    public class ErrorMessagePromptEventArgs : EventArgs
    {
        public string ErrorType { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class PickDownloadFolderEventArgs : EventArgs
    {
        public string SelectedFolder { get; set; }
        public bool Cancel { get; set; }
    }

    public class NoDiskSpaceMessageEventArgs : EventArgs
    {
        public string AvailableSize { get; set; }
        public string RequiredSize { get; set; }
        public bool CancelDownloads { get; set; }
    }
}
