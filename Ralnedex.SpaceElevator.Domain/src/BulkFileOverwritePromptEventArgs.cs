/*
 * Event data pairing how many target files already exist with the total, plus a nullable overwrite
 * answer.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using System;

    public class BulkFileOverwritePromptEventArgs : EventArgs
    {
        public int ExistingFileCount { get; set; }

        public bool? Overwrite { get; set; }

        public int TotalFileCount { get; set; }
    }
}
