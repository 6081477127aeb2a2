/*
 * Holds the State enum that drives the start/stop button's cycle.
 */
namespace WinLogger.Utility
{
    class Cmd
    {
        public Cmd()
        {

        }

        public enum State
        {
            RUNNING,
            EXECUTING,
            STOPPING,
            STOPPED
        }
    }
}
