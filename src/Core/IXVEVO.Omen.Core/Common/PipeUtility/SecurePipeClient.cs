/*
 * Sends a single serialized message over a local named pipe, one connection per message, and
 * reports the outcome as a boolean instead of throwing.
 */
namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Common.JSON;
    using IXVEVO.Omen.Core.Utilities;

    public class SecurePipeClient
    {
        /// <summary>
        /// Past this wait for a listening server, ConnectAsync throws and the send returns false.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 2000;

        private readonly string _pipeName;

        public SecurePipeClient(string pipeName)
        {
            this._pipeName = pipeName;
        }

        /// <summary>
        /// Sends one message; when no server listens, gives up after the connect timeout and returns false.
        /// </summary>
        public async Task<bool> SendMsgAsync(object message)
        {
            try
            {
                // Out-only, matching SecurePipeServerV2, which opens its end for reading only.
                using (var client = new NamedPipeClientStream(".", this._pipeName, PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    await client.ConnectAsync(ConnectTimeoutMilliseconds);
                    // Disposing the writer flushes the text and closes the pipe, and that close is
                    // what ends the server's read-to-end.
                    using (var writer = new StreamWriter(client))
                    {
                        await writer.WriteAsync(PipeMessage.Serialize(message));
                    }
                }

                // True only means the bytes were written; the server's handling of them is not
                // confirmed.
                return true;
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"SecurePipeClient {this._pipeName}: message not sent: {ex.Message}");
                return false;
            }
        }
    }
}
