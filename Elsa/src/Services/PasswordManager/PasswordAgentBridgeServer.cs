/*
 * Receives the add-in's notifications over a named pipe on a background thread and hands accepted
 * ones to the UI thread through the caller's post delegate. Serve loops creating a pipe instance,
 * waiting for a client, reading everything it sends and passing the text to Dispatch, which parses
 * it and checks its target. Dispose sets the flag and closes the published pipe to break a blocked
 * wait. Start must be called once after construction.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Elsa.PasswordAgent;
using Elsa.PasswordManager.Protocol;

namespace Elsa.Services.PasswordManager
{
    /// <summary>
    /// Serves the add-in's inbound named pipe on a background thread, one connection after
    /// another, each carrying one notification. Accepted notifications are handled on the UI
    /// thread; malformed or refused ones are logged and dropped.
    /// </summary>
    internal sealed class PasswordAgentBridgeServer : IDisposable
    {
        private readonly Action<PasswordAgentNotification> _handleNotification;
        private readonly Func<PasswordAgentNotification, bool> _isTargetAccepted;
        private readonly string _pipeName;
        private readonly Action<Action> _postToUiThread;
        /// <summary>
        /// Volatile so the serving thread sees Dispose's flag without a lock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Shared with Dispose, which takes it with Interlocked.Exchange so only one side disposes
        /// a given instance.
        /// </summary>
        private NamedPipeServerStream _pipe;
        private Thread _thread;

        public PasswordAgentBridgeServer(
            string pipeName,
            Action<Action> postToUiThread,
            Action<PasswordAgentNotification> handleNotification,
            Func<PasswordAgentNotification, bool> isTargetAccepted)
        {
            _pipeName = pipeName;
            _postToUiThread = postToUiThread;
            _handleNotification = handleNotification;
            _isTargetAccepted = isTargetAccepted;
        }

        public void Start()
        {
            _thread = new Thread(Serve) { IsBackground = true, Name = "PasswordAgentBridgeServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            _disposed = true;
            // Closing the pipe ends a WaitForConnection in progress.
            Interlocked.Exchange(ref _pipe, null)?.Dispose();
            // Bounded wait; the thread is a background one, so it cannot keep the process alive if
            // it fails to stop.
            _thread?.Join(TimeSpan.FromSeconds(5));
        }

        private void Serve()
        {
            NamedPipeServerStream pipe = null;
            while (!_disposed)
            {
                try
                {
                    // Reuses the instance made at the previous connection, if any.
                    pipe = pipe ?? CreatePipe();
                    _pipe = pipe;
                    // Checked again after publishing: if Dispose ran just before this instance was
                    // stored, nothing would close it otherwise.
                    if (_disposed)
                    {
                        break;
                    }

                    pipe.WaitForConnection();
                    // The next instance is made before this one closes, so a client that comes
                    // while this one is read waits for it instead of being lost.
                    NamedPipeServerStream connected = pipe;
                    // _pipe still refers to the connected instance until the next pass, so a
                    // Dispose during the read closes that one and the loop end disposes this one.
                    pipe = CreatePipe();
                    string text;
                    using (connected)
                    using (var reader = new StreamReader(connected, new UTF8Encoding(false)))
                    {
                        // Reads until the client closes its end, so the client must close after
                        // writing its one notification.
                        text = reader.ReadToEnd();
                    }

                    // Runs after the connection is closed, so a slow check never holds the client.
                    Dispatch(text);
                }
                catch (Exception ex)
                {
                    // Once disposed, an exception from the closed pipe is expected and ends the
                    // loop quietly.
                    if (_disposed)
                    {
                        break;
                    }

                    PasswordAgentLog.Error("Password agent bridge failed to serve the pipe.", ex);
                    pipe?.Dispose();
                    pipe = null;
                    // The pause keeps a pipe that keeps failing from spinning the thread.
                    Thread.Sleep(1000);
                }
            }

            pipe?.Dispose();
        }

        private NamedPipeServerStream CreatePipe()
        {
            // Two instances allowed: the one being read and the next one created before it closes.
            return new NamedPipeServerStream(_pipeName, PipeDirection.In, 2);
        }

        private void Dispatch(string text)
        {
            PasswordAgentNotification notification;
            if (!PasswordAgentNotification.TryParse(text, out notification))
            {
                PasswordAgentLog.Warn("Password agent bridge dropped a notification that does not parse.");
                return;
            }

            // The target check runs on this thread, before anything is posted.
            if (!_isTargetAccepted(notification))
            {
                PasswordAgentLog.Warn(
                    "Password agent bridge dropped a notification whose target was not accepted. Type=" +
                    notification.Type + ", Path=\"" + notification.Path + "\"");
                return;
            }

            _postToUiThread(() => _handleNotification(notification));
        }
    }
}
