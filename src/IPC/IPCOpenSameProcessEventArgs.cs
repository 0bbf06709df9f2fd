/*
 * Carries the text that followed the executable prefix of a pipe message to IPCOpenProcessEvent.
 */
namespace Elvidor.IPC
{
    public class IPCOpenSameProcessEventArgs : System.EventArgs
    {
        public string CommandArguments { get; private set; }

        public IPCOpenSameProcessEventArgs(string commandArguments)
        {
            CommandArguments = commandArguments;
        }
    }
}
