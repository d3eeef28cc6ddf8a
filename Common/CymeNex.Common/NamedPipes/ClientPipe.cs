/*
 * Client end of a named pipe that exchanges length-prefixed UTF-8 strings. The caller constructs
 * it and calls Connect. On success, Connect raises the connected handler and then the
 * onConnectedStartReader callback. StartStringReaderAsync reads frames on a thread-pool thread and
 * raises DataReceived for each one. WriteString and Close share _writeLock, so a frame is never
 * cut off partway by a close. Close runs once, whether it comes from a failed connect, the end of
 * the reader or the caller, and raises PipeClosed once.
 */
using CymeNex.Common.Logs;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace CymeNex.Common.NamedPipes
{
    public class PipeEventArgs : EventArgs
    {
        public string String { get; set; }
    }

    /// <summary>
    /// The client end of a named pipe to the agent. Each string goes as its UTF-8 byte count (4 bytes, little-endian) and its bytes.
    /// </summary>
    public class ClientPipe
    {
        private readonly NamedPipeClientStream _stream;
        private readonly Action<ClientPipe> _onConnected;
        private readonly EventHandler _connected;
        private readonly object _writeLock = new object();

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;

        public bool isConnected { get; private set; }
        /// <summary>
        /// Set by the first Close and never cleared, so an instance cannot be reconnected.
        /// </summary>
        public bool isDisconnected { get; private set; }

        public ClientPipe(string serverName, string pipeName, Action<ClientPipe> onConnectedStartReader, EventHandler connected)
        {
            // Asynchronous mode lets the reader's pending ReadAsync run alongside writes on the
            // same stream.
            _stream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            _onConnected = onConnectedStartReader;
            _connected = connected;
        }

        /// <summary>
        /// Connects within the timeout; when it can't, the pipe closes (PipeClosed).
        /// </summary>
        public void Connect(int timeoutMs)
        {
            try
            {
                // Connect throws TimeoutException when the server is not available within
                // timeoutMs. Exceptions other than TimeoutException and IOException reach the
                // caller without closing the pipe.
                _stream.Connect(timeoutMs);
                isConnected = true;
                // The connected handler runs before the reader callback; data that arrives in the
                // meantime waits in the pipe until the reader starts.
                _connected?.Invoke(this, EventArgs.Empty);
                _onConnected?.Invoke(this);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                LogsManager.Log("Pipe connection failed: " + ex.Message);
                Close();
            }
        }

        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            lock (_writeLock)
            {
                // The prefix and payload are written under the lock so concurrent writers cannot
                // interleave frames. For example, "hé" is 3 UTF-8 bytes, giving the prefix 03 00
                // 00 00 on a little-endian machine.
                _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Reads strings until the pipe ends, raising DataReceived for each; then the pipe closes.
        /// </summary>
        public Task StartStringReaderAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    byte[] length = new byte[4];
                    while (await ReadExactlyAsync(length))
                    {
                        // A zero length gives an empty string. A negative length throws when the
                        // array is created; the catch logs it and the pipe closes.
                        byte[] bytes = new byte[BitConverter.ToInt32(length, 0)];
                        if (!await ReadExactlyAsync(bytes))
                        {
                            break;
                        }
                        // Handlers run on the reader thread, and an exception thrown by a handler
                        // ends the reader and closes the pipe.
                        DataReceived?.Invoke(this, new PipeEventArgs { String = Encoding.UTF8.GetString(bytes) });
                    }
                }
                catch (Exception ex)
                {
                    LogsManager.Log(ex);
                }
                Close();
            });
        }

        /// <summary>
        /// Returns false when the stream ends before the buffer is full; ReadAsync may return fewer
        /// bytes than asked, so the loop keeps reading.
        /// </summary>
        private async Task<bool> ReadExactlyAsync(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = await _stream.ReadAsync(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        public void Close()
        {
            // Taking _writeLock makes Close wait for an in-progress frame write, and the flag
            // check lets only the first caller continue.
            lock (_writeLock)
            {
                if (isDisconnected)
                {
                    return;
                }
                isConnected = false;
                isDisconnected = true;
            }
            // The stream is disposed outside the lock; a later WriteString then fails on the
            // disposed stream.
            _stream.Dispose();
            PipeClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
