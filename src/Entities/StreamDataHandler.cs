/*
 * Relays stream messages to subscribers of OnMessageReceived and exposes StreamDoneTask, which
 * completes when SignalCompletion is called; later completion calls do nothing because
 * TrySetResult only succeeds once.
 */
using WellaVik.Models;
using System;
using System.Threading.Tasks;

namespace WellaVik.Entities
{
    public class StreamDataHandler
    {
        private TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public Task StreamDoneTask
        {
            get { return _tcs.Task; }
        }

        public event EventHandler<StreamMessage> OnMessageReceived;

        public void YieldMessage(StreamMessage message)
        {
            OnMessageReceived?.Invoke(OnMessageReceived, message);
        }


        public void SignalCompletion()
        {
            _tcs.TrySetResult(true);
        }
    }
}
