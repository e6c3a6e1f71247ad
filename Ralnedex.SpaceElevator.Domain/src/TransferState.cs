namespace Ralnedex.SpaceElevator.Domain
{
    using System;

    /// <summary>
    /// The states a file or a project passes through; None means waiting to download.
    /// </summary>
    public enum TransferState
    {
        None,
        Downloading,
        Canceled,
        Failed,
        Finished
    }

    public class TransferStateChangedEventArgs : EventArgs
    {
        public TransferState OldState { get; private set; }

        public TransferState NewState { get; private set; }

        public TransferStateChangedEventArgs(TransferState oldState, TransferState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }

    public enum ElevatorProjectType
    {
        Project,
        Run
    }
}
