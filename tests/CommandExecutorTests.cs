/*
 * Checks how CommandExecutor works through its queue, using RecordedAction, an IAction that
 * appends its name to a shared list and notes the thread it ran on. The first test expects actions
 * to run in order on one worker thread that is not the test's own, with a blocking action holding
 * the rest until its Blocker is set. The second expects SendAgain to run the held action a second
 * time, and Clear to drop what is still queued and release the hold, so a later action still runs.
 */
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Xunit;

public class CommandExecutorTests
{
    private sealed class RecordedAction : IAction
    {
        /// <summary>
        /// Shared by every action of a test; Execute locks it because actions run on the executor's
        /// worker while the test thread reads it.
        /// </summary>
        private readonly List<string> _record;
        private readonly string _name;

        public RecordedAction(List<string> record, string name, bool blocking = false)
        {
            _record = record;
            _name = name;
            IsBlocking = blocking;
        }

        public bool IsBlocking { get; }

        /// <summary>
        /// Starts unset; the test expects the executor to hold the queue after a blocking action
        /// until this handle is set.
        /// </summary>
        public EventWaitHandle Blocker { get; } = new ManualResetEvent(false);

        public ManualResetEventSlim Ran { get; } = new ManualResetEventSlim();

        public int ThreadId { get; private set; }

        public void Execute()
        {
            lock (_record)
            {
                _record.Add(_name);
            }
            ThreadId = Environment.CurrentManagedThreadId;
            Ran.Set();
        }
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public void Actions_run_in_order_on_one_worker_and_a_blocking_one_holds_the_queue()
    {
        var record = new List<string>();
        var executor = new CommandExecutor();
        var drained = new SemaphoreSlim(0);
        executor.Waiting += (s, e) => drained.Release();
        var blocking = new RecordedAction(record, "blocking", blocking: true);
        var after = new RecordedAction(record, "after");
        var first = new RecordedAction(record, "first");

        executor.AddTask(first);
        executor.AddTask(blocking);
        executor.AddTask(after);

        Assert.True(blocking.Ran.Wait(Timeout));
        // No run within 200 ms shows the queue is held, and HasTasks still being true shows
        // "after" is kept, not dropped.
        Assert.False(after.Ran.Wait(200));
        Assert.True(executor.HasTasks());
        blocking.Blocker.Set();
        Assert.True(after.Ran.Wait(Timeout));
        // The semaphore counts each Waiting raise, so the test can wait for the drained queue
        // after the last action.
        Assert.True(drained.Wait(Timeout));
        Assert.Equal(new[] { "first", "blocking", "after" }, record);
        // The same thread for the first and last action, and not the test thread, shows that one
        // worker runs them all.
        Assert.Equal(first.ThreadId, after.ThreadId);
        Assert.NotEqual(Environment.CurrentManagedThreadId, first.ThreadId);
        Assert.False(executor.HasTasks());
        executor.Stop();
    }

    [Fact]
    public void Clear_empties_the_queue_and_releases_the_blocked_action_and_SendAgain_repeats_it()
    {
        var record = new List<string>();
        var executor = new CommandExecutor();
        var blocking = new RecordedAction(record, "blocking", blocking: true);
        var dropped = new RecordedAction(record, "dropped");
        var next = new RecordedAction(record, "next");
        executor.AddTask(blocking);
        executor.AddTask(dropped);
        Assert.True(blocking.Ran.Wait(Timeout));

        // SendAgain while "blocking" is held runs it once more; Clear then drops "dropped" and
        // releases the hold, so "next" runs after the second "blocking".
        executor.SendAgain();
        executor.Clear();
        executor.AddTask(next);

        Assert.True(next.Ran.Wait(Timeout));
        Assert.False(dropped.Ran.IsSet);
        Assert.Equal(new[] { "blocking", "blocking", "next" }, record);
        executor.Stop();
    }
}
