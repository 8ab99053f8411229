/*
 * Checks ConcurrentStackQueue ordering: a sequence added with AddFirst goes in front of earlier
 * items in its own order, and Dequeue on an empty queue returns null.
 */
using Brimerel.MIP.Platform.Common;
using Xunit;

public class CommonTests
{
    [Fact]
    public void A_sequence_added_first_goes_in_front_in_its_own_order_and_an_empty_queue_gives_default()
    {
        var queue = new ConcurrentStackQueue<string>();
        queue.AddLast("last");
        queue.AddFirst("second");
        queue.AddFirst(new[] { "a", "b" });

        Assert.Equal(new[] { "a", "b", "second", "last" }, new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue(), queue.Dequeue() });
        Assert.True(queue.IsEmpty);
        Assert.Null(queue.Dequeue());
    }
}
