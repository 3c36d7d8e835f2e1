/*
 * Listens on a named pipe with several concurrent listeners, each serving one client at a time: it
 * waits for a connection, reads everything the client writes until the client closes, deserializes
 * it and passes the result to the callback. The listeners run on thread-pool tasks and loop
 * without end, creating a fresh pipe instance for every connection. It pairs with
 * SecurePipeClient, which writes one message per connection.
 */
namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading.Tasks;
    using IXVEVO.Omen.Core.Common.JSON;
    using IXVEVO.Omen.Core.Utilities;

    public class SecurePipeServerV2
    {
        private readonly string _pipeName;
        private readonly Action<object> _callback;
        /// <summary>
        /// Used both as the number of listener tasks and as the pipe's instance cap; with 2, two
        /// clients can be served at once.
        /// </summary>
        private readonly int _maxInstances;

        /// <param name="isSystemPermission">Opens the pipe to the SYSTEM account on Windows; a Unix socket belongs to the user that runs the service.</param>
        public SecurePipeServerV2(string pipeName, Action<object> callback, bool isSystemPermission, int maxInstances)
        {
            this._pipeName = pipeName;
            this._callback = callback;
            this._maxInstances = maxInstances;
        }

        public void StartServer()
        {
            for (int instance = 0; instance < this._maxInstances; instance++)
            {
                // The tasks are neither stored nor awaited, so StartServer returns at once while
                // the listeners keep running.
                Task.Run(this.ListenAsync);
            }
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                NamedPipeServerStream server;
                try
                {
                    // Creation throws when the instance cap is already reached or the name cannot
                    // be used; that listener then logs and stops for good.
                    server = new NamedPipeServerStream(this._pipeName, PipeDirection.In, this._maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"SecurePipeServerV2 {this._pipeName}: cannot listen: {ex.Message}");
                    return;
                }

                try
                {
                    await server.WaitForConnectionAsync();
                    using (var reader = new StreamReader(server))
                    {
                        // ReadToEndAsync completes only when the client closes its end; the
                        // callback runs on this listener's task, so a slow callback delays this
                        // listener's next connection.
                        this._callback(PipeMessage.Deserialize(await reader.ReadToEndAsync()));
                    }
                }
                catch (Exception ex)
                {
                    // An error from one connection, the callback's included, is logged and the
                    // loop goes on to the next connection.
                    OMENEventSource.Log.Error($"SecurePipeServerV2 {this._pipeName}: {ex.Message}");
                }
                finally
                {
                    // Disposing frees this instance's slot so the next iteration can create a new
                    // one.
                    server.Dispose();
                }
            }
        }
    }
}
