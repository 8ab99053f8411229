using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// Parses queued raw replies on one long-running worker and raises each parsed response.
    /// </summary>
    public class ResultProcessing : IResultProcessor
    {
        CancellationTokenSource _cancellationSource;
        ConcurrentQueue<string> _responseQueue = new ConcurrentQueue<string>();
        readonly AutoResetEvent _newTasks = new AutoResetEvent(false);
        ICommandMapper _mapper;

        public event EventHandler<ResponseEventArgs> NewResponse;

        public ResultProcessing(ICommandMapper mapper)
        {
            _cancellationSource = new CancellationTokenSource();
            _mapper = mapper;

            TaskFactory factory = new TaskFactory();
            factory.StartNew(
            t =>
            {
                while (!((CancellationToken)t).IsCancellationRequested)
                {
                    // Blocks until AddResponse signals; several Sets before a wake collapse into
                    // one, which the drain loop covers.
                    _newTasks.WaitOne();
                    ExecuteList(_responseQueue);
                }
            },
            _cancellationSource.Token,
            TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Add a new response to the queue.
        /// </summary>
        /// <param name="response"></param>
        public void AddResponse(string response)
        {
            _responseQueue.Enqueue(response);

            _newTasks.Set();
        }

        /// <summary>
        /// Method to stopping the thread.
        /// </summary>
        public void Stop()
        {
            // The worker sees cancellation only after a wake, so it is woken to exit.
            _cancellationSource.Cancel();
            _newTasks.Set();
        }
        public int QueueSize
        {
            get
            {
                return _responseQueue.Count;
            }
        }
        /// <summary>
        /// Drains until the queue reads empty, so one wake can handle several enqueued replies;
        /// handlers run on the worker thread.
        /// </summary>
        void ExecuteList(ConcurrentQueue<string> queue)
        {
            while (queue.Count > 0)
            {
                string response;
                queue.TryDequeue(out response);
                // Null or empty replies are skipped without calling the mapper.
                if (!String.IsNullOrEmpty(response))
                {
                    // A reply the mapper cannot parse, or whose handler throws, is dropped, so the
                    // worker lives on for the replies after it.
                    try
                    {
                        Queue<IResponse> listOfResp = _mapper.ParseResponses(response);

                        while (listOfResp.Count > 0)
                        {
                            var result = listOfResp.Dequeue();
                            // Responses are raised in the order the mapper queued them.
                            NewResponse?.Invoke(this, new ResponseEventArgs() { Response = result });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

    }
}
