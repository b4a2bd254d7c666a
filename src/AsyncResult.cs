/*
 * Carries the outcome of one background operation for callers using the Begin/End pattern. A
 * worker calls SetAsCompleted once with a result or an exception. That call flips the completion
 * state, signals the wait handle if one was created, and runs the callback. EndInvoke blocks on
 * the lazily created wait handle until completion, then returns the result or throws the stored
 * exception.
 */
using System;
using System.Threading;

namespace PhoneNetTools
{
    internal class AsyncResult<T> : IAsyncResult
    {
        #region Private Members

        private const int StatePending = 0;
        private const int StateCompletedSynchronously = 1;
        private const int StateCompletedAsynchronously = 2;

        private readonly AsyncCallback _asyncCallback;
        private readonly object _asyncState;
        /// <summary>
        /// Volatile so that IsCompleted and CompletedSynchronously, read from other threads, see
        /// the state written by SetAsCompleted.
        /// </summary>
        private volatile int _completedState = StatePending;
        private ManualResetEvent _asyncWaitHandle;
        private Exception _exception = null;
        private T _result = default(T);
        #endregion

        public AsyncResult(AsyncCallback asyncCallback, object state)
        {
            _asyncCallback = asyncCallback;
            _asyncState = state;
        }

        public void SetAsCompleted(T result, Exception exception, bool completedSynchronously)
        {
            // The result and exception are stored before the state changes, so a thread that sees
            // IsCompleted also sees these values.
            _result = result;
            _exception = exception;

            // Exchange returns the previous state atomically, so of two racing calls exactly one
            // sees StatePending.
            int prevState = Interlocked.Exchange(ref _completedState,
                completedSynchronously ? StateCompletedSynchronously : StateCompletedAsynchronously);

            if (prevState != StatePending)
            {
                throw new InvalidOperationException("You can set a result only once");
            }

            // A handle created after this point either starts signaled or is set by the getter's
            // recheck, so no waiter misses completion.
            if (_asyncWaitHandle != null)
            {
                _asyncWaitHandle.Set();
            }

            if (_asyncCallback != null)
            {
                _asyncCallback(this);
            }
        }

        public T EndInvoke()
        {
            if (!IsCompleted)
            {
                AsyncWaitHandle.WaitOne();
                AsyncWaitHandle.Close();
                _asyncWaitHandle = null;
            }

            if (_exception != null)
            {
                throw _exception;
            }

            return _result;
        }

        #region Implementation of IAsyncResult

        public object AsyncState
        {
            get { return _asyncState; }
        }

        public bool CompletedSynchronously
        {
            get { return _completedState == StateCompletedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return _completedState != StatePending; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                if (_asyncWaitHandle == null)
                {
                    // If completion lands between this read and the CompareExchange,
                    // SetAsCompleted finds no handle to set, and the recheck below covers that
                    // case.
                    bool done = IsCompleted;
                    var manualResetEvent = new ManualResetEvent(done);
                    if (Interlocked.CompareExchange(ref _asyncWaitHandle, manualResetEvent, null) != null)
                    {
                        // Another thread created this object's event; dispose 
                        // the event we just created 
                        manualResetEvent.Close();
                    }
                    else
                    {
                        if (!done && IsCompleted)
                        {
                            // If the operation wasn't done when we created 
                            // the event but now it is done, set the event 
                            _asyncWaitHandle.Set();
                        }
                    }
                }
                return _asyncWaitHandle;
            }
        }

        #endregion
    }
}
