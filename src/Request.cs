using System;
using System.Collections.Generic;
using UnityEngine;

namespace uLobby
{
    /// <summary>
    /// A communication request.
    /// </summary>
    public class Request
    {
        // The MonoBehaviour parent to coroutines.
        MonoBehaviour _component;

        // The exception.
		Exception _exception;

        // Whether the request is done.
        bool _isDone = false;

        // The statistic if any.
        OperationStatistic _statistic;

        /// <summary>
        /// The request.
        /// </summary>
        /// <remarks>
        /// Private to allow implicit conversions, use EntryPoint for generics.
        /// </remarks>
        internal object _entryPoint;

        /// <summary>
        /// The entry point is a coroutine body that receives its own request. It either sets the
        /// result or calls _OnException.
        /// </summary>
        internal delegate System.Collections.IEnumerator EntryPointHandler<TRequest>(TRequest request);

        // Properties.

        /// <summary>
        /// Whether the request is done processing.
        /// </summary>
        public bool isDone { get { return _isDone; } }

        /// <summary>
        /// Whether the request is successful.
        /// </summary>
        public bool isSuccessful { get { return (_isDone && _exception == null); } }

        /// <summary>
        /// The exception if the request failed.
        /// </summary>
        public Exception exception { get { return _exception; } }

        // Events.

        /// <summary>
        /// The delegate for completion of the request.
        /// </summary>
        /// <param name="request">The request.</param>
        public delegate void OnDoneHandler(Request request);
        /// <summary>
        /// The delegate for successful request completion.
        /// </summary>
        /// <param name="request">The request.</param>
        public delegate void OnSuccessfulHandler(Request request);
        /// <summary>
        /// The delegate for failure of the request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="exception">The exception.</param>
        public delegate void OnExceptionHandler(Request request, Exception exception);

        /// <summary>
        /// The event for completion of the request.
        /// </summary>
        public event OnDoneHandler OnDone;
        /// <summary>
        /// The event for successful request completion.
        /// </summary>
        public event OnSuccessfulHandler OnSuccessful;
        /// <summary>
        /// The event for failure of the request.
        /// </summary>
        public event OnExceptionHandler OnException;

        // Methods.

        /// <summary>
        /// Waits until the request is done.
        /// </summary>
        /// <returns>The coroutine.</returns>
        public Coroutine WaitUntilDone()
        {
            // Needs _component, which is set only by _Create.
            return _component.StartCoroutine(_WaitUntilDoneCoroutine());
        }

        System.Collections.IEnumerator _WaitUntilDoneCoroutine()
        {
            // Checks once per frame.
            while (!isDone)
                yield return null;
        }

        /// <summary>
        /// Checks the status of the request, and throws if it failed.
        /// </summary>
        public void Check()
        {
            if (_exception != null)
                throw _exception;
        }

        // Implementation.

        internal static TRequest _Create<TRequest>(EntryPointHandler<TRequest> entryPoint, MonoBehaviour component, OperationStatistic statistic = null) where TRequest : Request, new()
        {
            // The new() constraint lets typed subclasses be created generically.
            TRequest newRequest = new TRequest();

            newRequest._component = component;
            newRequest._entryPoint = entryPoint;
            newRequest._statistic = statistic;

            return newRequest;
        }

        internal static TRequest _Start<TRequest>(EntryPointHandler<TRequest> entryPoint, OperationStatistic statistic = null) where TRequest : Request, new()
        {
            // Requests started here run on InternalHelper.Instance.
            TRequest request = _Create<TRequest>(entryPoint, InternalHelper.Instance, statistic);

            InternalHelper.Instance.StartCoroutine(_RunRequestCoroutine<TRequest>(request));

            return request;
        }

        static System.Collections.IEnumerator _RunRequestCoroutine<TRequest>(TRequest request) where TRequest : Request
        {
            // The entry point runs to completion before done is marked, so the result or exception
            // is set before any done event fires.
            yield return _Run<TRequest>(request);

            request._OnDone();
        }

        internal static Coroutine _Run<TRequest>(TRequest request) where TRequest : Request
        {
            // The main statistic counts every run. The successful and failed counts are kept in
            // separate counters.
            if (request._statistic != null)
                request._statistic.Increment();

            EntryPointHandler<TRequest> entryPoint = (EntryPointHandler<TRequest>)request._entryPoint;

            // The entry point runs on the request's component, which need not be the one that
            // started the request.
            return request._component.StartCoroutine(entryPoint(request));
        }

        internal static void _Check<TRequest>(TRequest request) where TRequest : Request
        {
            request._component.StartCoroutine(_CheckCoroutine<TRequest>(request));
        }

        static System.Collections.IEnumerator _CheckCoroutine<TRequest>(TRequest request) where TRequest : Request
        {
            // A failure is rethrown inside this coroutine, not to the code that called _Check.
            yield return request.WaitUntilDone();

            request.Check();
        }

        internal void _OnDone()
        {
            // isDone is set before any event is raised, so handlers see the request as done and
            // can read result.
            _isDone = true;
            _RaiseDone();

            // Execute with successful code if no exception.
            if (exception == null)
                _OnSuccessful();
        }

        protected virtual void _RaiseDone()
        {
            if (OnDone != null)
                OnDone(this);
        }

        void _OnSuccessful()
        {
            if (_statistic != null)
                _statistic.successful.Increment();

            _RaiseSuccessful();
        }

        protected virtual void _RaiseSuccessful()
        {
            if (OnSuccessful != null)
                OnSuccessful(this);
        }

        internal void _OnException(Exception exception)
        {
            // This does not mark the request done. OnException fires now, and OnDone only later
            // through _OnDone. Each call adds to the failed count.
            _exception = exception;

            if (_statistic != null)
                _statistic.failed.Increment();

            _RaiseException(exception);
        }

        protected virtual void _RaiseException(Exception exception)
        {
            if (OnException != null)
                OnException(this, exception);
        }

        internal bool _PropagateException(Request request)
        {
            // Copies only into a request that has not failed yet. A true return tells callers to
            // stop their coroutine.
            if (_exception != null && request._exception == null)
            {
                request._OnException(_exception);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A typed communication request.
    /// </summary>
    /// <typeparam name="T">The typed request result.</typeparam>
    public class Request<T> : Request
    {
        /// <summary>
        /// Holds default(T) until set. The result getter asserts the request is done and rethrows
        /// any stored failure.
        /// </summary>
        T _result;

        /// <summary>
        /// The request result.
        /// </summary>
        /// <remarks>
        /// Accessing this throws and exception if the request is not done. The check must be done before this is accessed.
        /// </remarks>
        public T result { get { Assert.State(isDone, "Request must be done before getting the result"); Check(); return _result; } internal set { _result = value; } }

        // Events.

        /// <summary>
        /// The delegate for completion of the typed request.
        /// </summary>
        /// <param name="request">The request.</param>
        new public delegate void OnDoneHandler(Request<T> request);
        /// <summary>
        /// The delegate for successful typed request completion.
        /// </summary>
        /// <param name="request">The request.</param>
        new public delegate void OnSuccessfulHandler(Request<T> request);
        /// <summary>
        /// The delegate for failure of the typed request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="exception">The exception.</param>
        new public delegate void OnExceptionHandler(Request<T> request, Exception exception);

        /// <summary>
        /// The event for completion of the typed request.
        /// </summary>
        new public event OnDoneHandler OnDone;
        /// <summary>
        /// The event for successful typed request completion.
        /// </summary>
        new public event OnSuccessfulHandler OnSuccessful;
        /// <summary>
        /// The event for failure of the typed request.
        /// </summary>
        new public event OnExceptionHandler OnException;

        protected override void _RaiseDone()
        {
            // Base handlers run first, so untyped subscribers are notified before typed ones.
            base._RaiseDone();

            if (OnDone != null)
                OnDone(this);
        }

        protected override void _RaiseSuccessful()
        {
            base._RaiseSuccessful();

            if (OnSuccessful != null)
                OnSuccessful(this);
        }

        protected override void _RaiseException(Exception exception)
        {
            base._RaiseException(exception);

            if (OnException != null)
                OnException(this, exception);
        }
    }

    /// <summary>
    /// Runs its requests one at a time, in enqueue order, on a single component.
    /// </summary>
    internal class RequestQueue
    {
        MonoBehaviour _component;

        Queue<Request> requests = new Queue<Request>();

        public RequestQueue(MonoBehaviour component)
        {
            _component = component;
        }

        public TRequest EnqueueRequest<TRequest>(Request.EntryPointHandler<TRequest> entryPoint) where TRequest : Request, new()
        {
            TRequest request = Request._Create<TRequest>(entryPoint, _component);

            requests.Enqueue(request);

            // A count of one means the queue was empty and no runner is active. Peek keeps the
            // running request queued, so later enqueues don't start a second runner.
            if (requests.Count == 1)
                _component.StartCoroutine(_RunRequestsCoroutine());

            return request;
        }

        System.Collections.IEnumerator _RunRequestsCoroutine()
        {
            while (requests.Count > 0)
            {
                // Dynamic, so that _Run takes the request's own type, which its entry point is for.
                yield return Request._Run((dynamic)requests.Peek());

                // The request leaves the queue after its done events are raised, so one that
                // they enqueue waits for this runner instead of starting a second one.
                requests.Peek()._OnDone();
                requests.Dequeue();
            }
        }
    }
}
