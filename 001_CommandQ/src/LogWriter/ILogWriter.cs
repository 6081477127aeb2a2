namespace LogWriter
{
    /// <summary>
    /// Where CommandQ and its callers write their log lines.
    /// </summary>
    public interface ILogWriter
    {
        void DebugLog(string message);
        void ErrorLog(string message);
        void ExceptionLog(string message);
    }
}
