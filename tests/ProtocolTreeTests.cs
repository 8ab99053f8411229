/*
 * Checks that ExecutableProtocolTreeBuilder turns a flat list of protocol steps into a tree. Steps
 * with no ParentStep become roots. Every other step goes under the node of its ParentStep, and
 * each level is sorted by OrderNumber. Nodes link back to their parent. A step whose parent is not
 * in the protocol is left out of the tree.
 */
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Xunit;

public class ProtocolTreeTests
{
    [Fact]
    public void Roots_and_children_are_sorted_by_order_number_and_orphans_dropped()
    {
        var loop = new KineticLoopStep { OrderNumber = 2, LoopCount = 1 };
        var first = new ProtocolStep { Type = StepType.Absorbance, OrderNumber = 1 };
        var inner2 = new ProtocolStep { Type = StepType.Action, OrderNumber = 2, ParentStep = loop };
        var inner1 = new ProtocolStep { Type = StepType.Absorbance, OrderNumber = 1, ParentStep = loop };
        // This step hangs under a child of the loop, which gives the tree a third level.
        var nested = new ProtocolStep { Type = StepType.Action, OrderNumber = 1, ParentStep = inner1 };
        // The orphan's parent is a fresh step that is not in the protocol, and its OrderNumber of
        // 0 would put it first if it were kept as a root.
        var orphan = new ProtocolStep { Type = StepType.Action, OrderNumber = 0, ParentStep = new ProtocolStep() };
        // The steps are listed out of order on purpose, so the order asserted below must come from
        // sorting.
        var protocol = new Protocol { ProtocolSteps = { loop, inner2, first, inner1, nested, orphan } };

        var tree = ExecutableProtocolTreeBuilder.BuildTree(protocol);

        Assert.Equal(new IProtocolStep[] { first, loop }, tree.Children.Select(n => n.Step));
        var loopNode = tree.Children.Last();
        Assert.Equal(new IProtocolStep[] { inner1, inner2 }, loopNode.Children.Select(n => n.Step));
        // Child nodes point back to the node that holds them.
        Assert.Same(loopNode, loopNode.Children[0].Parent);
        // Recursive children come level by level per branch: direct children, then descendants.
        Assert.Equal(new IProtocolStep[] { inner1, inner2, nested }, loopNode.GetChildNodes(true).Select(n => n.Step));
        // The orphan appears neither as a root nor as any descendant, so it is dropped and not
        // promoted to a root.
        Assert.DoesNotContain(tree.Children.SelectMany(n => n.GetChildNodes(true)).Concat(tree.Children), n => n.Step == orphan);
    }
}
