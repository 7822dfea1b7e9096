// Stand-in for the NamedPipeWrapper package, which NuGet does not serve here: a small working
// replacement with only the members that ixdaTia, the LocalService stand-in and the tests call.
// Messages are strings, each sent as a 4-byte length and its UTF-8 bytes over System.IO.Pipes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>
    /// Server and client each wrap their pipe stream in a NamedPipeConnection, whose background
    /// thread hands each received string to the owner's event and, once the stream ends or fails,
    /// disposes it and reports the close. The server keeps a locked list of live connections, which
    /// PushMessage broadcasts to and Stop closes.
    /// </summary>
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection);

    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message);

    public class NamedPipeConnection<TRead, TWrite>
    {
        private static int lastId;
        private readonly PipeStream _stream;

        public string Name { get; private set; }

        internal NamedPipeConnection(PipeStream stream)
        {
            _stream = stream;
            Name = "Client " + Interlocked.Increment(ref lastId);
        }

        /// <summary>
        /// Reads messages on a background thread until the other end closes, then calls closed.
        /// An exception from a handler is written to standard error and reading goes on.
        /// </summary>
        internal void StartReading(ConnectionMessageEventHandler<TRead, TWrite> received, Action closed)
        {
            var thread = new Thread(() =>
            {
                string text;
                while ((text = Read()) != null)
                {
                    try
                    {
                        // The text is cast straight to TRead, so any reader type other than string
                        // throws here and only reaches standard error; the package itself
                        // deserializes each message into its type.
                        received(this, (TRead)(object)text);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                    }
                }
                Close();
                closed();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private string Read()
        {
            try
            {
                var size = ReadExactly(4);
                var bytes = size == null ? null : ReadExactly(BitConverter.ToInt32(size, 0));
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = _stream.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    return null;
                }
                done += n;
            }
            return buffer;
        }

        public void PushMessage(TWrite message)
        {
            var bytes = Encoding.UTF8.GetBytes(Convert.ToString(message));
            try
            {
                lock (_stream)
                {
                    _stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                Close();
            }
        }

        internal void Close()
        {
            _stream.Dispose();
        }
    }

    /// <summary>
    /// Takes clients one after another on the named pipe for as long as it runs.
    /// </summary>
    public class NamedPipeServer<T>
    {
        private readonly string _pipeName;
        private readonly List<NamedPipeConnection<T, T>> _connections = new List<NamedPipeConnection<T, T>>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private NamedPipeServerStream _pending;

        public event ConnectionEventHandler<T, T> ClientConnected;
        public event ConnectionEventHandler<T, T> ClientDisconnected;
        public event ConnectionMessageEventHandler<T, T> ClientMessage;

        public NamedPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            var thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Listen()
        {
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = _pending = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    stream.WaitForConnectionAsync(_stop.Token).Wait();
                }
                catch (Exception)
                {
                    stream?.Dispose();
                    _stop.Token.WaitHandle.WaitOne(200);
                    continue;
                }
                var connection = new NamedPipeConnection<T, T>(stream);
                lock (_connections)
                {
                    _connections.Add(connection);
                }
                ClientConnected?.Invoke(connection);
                connection.StartReading((c, message) => ClientMessage?.Invoke(c, message), () =>
                {
                    lock (_connections)
                    {
                        _connections.Remove(connection);
                    }
                    ClientDisconnected?.Invoke(connection);
                });
            }
        }

        public void PushMessage(T message)
        {
            lock (_connections)
            {
                foreach (var connection in _connections.ToArray())
                {
                    connection.PushMessage(message);
                }
            }
        }

        public void Stop()
        {
            _stop.Cancel();
            // Mono does not end a waiting WaitForConnectionAsync on cancel; closing the pipe does.
            _pending?.Dispose();
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Close();
                }
            }
        }
    }

    /// <summary>
    /// Connects to a NamedPipeServer, retrying until the server is there.
    /// </summary>
    public class NamedPipeClient<T>
    {
        private readonly string _pipeName;
        private NamedPipeConnection<T, T> _connection;

        public event ConnectionMessageEventHandler<T, T> ServerMessage;

        public NamedPipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Returns once connected; the server's messages then arrive on a background thread.
        /// </summary>
        public void Start()
        {
            while (true)
            {
                var stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(1000);
                    _connection = new NamedPipeConnection<T, T>(stream);
                    _connection.StartReading((c, message) => ServerMessage?.Invoke(c, message), () => { });
                    return;
                }
                catch (Exception)
                {
                    stream.Dispose();
                    Thread.Sleep(200);
                }
            }
        }

        public void PushMessage(T message)
        {
            _connection.PushMessage(message);
        }
    }
}
