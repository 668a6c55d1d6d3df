// Stand-in for Visual Studio: its main (UI) thread, which runs the posted work of its
// synchronization context one item at a time, as the IDE's message loop does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>
    /// A dedicated thread that pumps a queue of posted callbacks. An exception that escapes a
    /// callback (for example from an async void handler) is printed and recorded, and the loop
    /// goes on, as the IDE keeps running after reporting it.
    /// </summary>
    internal sealed class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue =
            new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();
        private readonly Action<Exception> _onUnhandled;

        public Thread Thread { get; }

        public MainThread(Action<Exception> onUnhandled)
        {
            _onUnhandled = onUnhandled;
            Thread = new Thread(Loop) { IsBackground = true, Name = "Visual Studio main thread" };
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == Thread;

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Key(item.Value);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine($"[Visual Studio] unhandled exception on the main thread: {exception}");
                    _onUnhandled(exception);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!_queue.IsAddingCompleted)
            {
                _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent)
            {
                d(state);
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception exception) { error = exception; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Stop() => _queue.CompleteAdding();
    }
}
