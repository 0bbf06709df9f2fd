/*
 * String constants naming two visual state groups and their states: busy or idle, and visible or
 * hidden.
 */
namespace Elvidor.Controls
{
    internal static class BusyIndicatorStates
    {
        public const string GroupBusyStatus = "BusyStatusStates";
        public const string StateBusy = "Busy";
        public const string StateIdle = "Idle";
        public const string GroupVisibility = "VisibilityStates";
        public const string StateVisible = "Visible";
        public const string StateHidden = "Hidden";

    }
}
