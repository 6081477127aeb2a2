using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using CommandQ;

namespace SyvoVo
{
    /// <summary>
    /// Sends the NOTIFY_* texts to the notifier's pipe, one message a line. A notifier that does
    /// not listen is only logged.
    /// </summary>
    class NamedPipeClient
    {
        private const string PipeName = "CallaRexNotifier_EM86";
        private const int ConnectTimeoutMs = 3000;

        public async Task SendMessage(string message)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    await Task.Run(() => pipe.Connect(ConnectTimeoutMs));
                    byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
                    await pipe.WriteAsync(bytes, 0, bytes.Length);
                    await pipe.FlushAsync();
                }
                Declaration._logWriter.DebugLog("Sent to notifier: " + message);
            }
            catch (Exception ex)
            {
                Declaration._logWriter.ErrorLog("Cannot send " + message + " to notifier: " + ex.Message);
            }
        }
    }
}
