/*
 * Declares an access check and two ways to queue a call.
 */
namespace Ralnedex.SpaceElevator.Client.Common
{
    using System;

    public interface IDispatcher
    {
        bool CheckAccess();

        void BeginInvoke(Delegate del, params object[] arguments);

        void BeginInvoke(Action action);
    }
}
