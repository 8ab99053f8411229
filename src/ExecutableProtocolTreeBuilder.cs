/*
 * Turns a protocol's flat step list into a forest of nodes. Steps without a ParentStep become
 * roots, and every other step gets a node keyed by its step. Each keyed node is attached to its
 * parent, searched first among the non-root nodes and then among the roots. BuildTree then sorts
 * each root's subtree recursively by OrderNumber and orders the roots the same way.
 */
#region

using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

#endregion

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    ///     A static class providing a method for assembling a Tree with the Root Nodes
    /// </summary>
    public static class ExecutableProtocolTreeBuilder
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Builds the tree.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <returns></returns>
        public static ExecutableProtocolTree BuildTree(Protocol protocol)
        {
            var tree = new ExecutableProtocolTree();
            var nodes = new List<ExecutableProtocolTreeNode>();
            nodes.AddRange(BuildTreeAndGetRoots(protocol.ProtocolSteps));
            foreach (var protocolTreeNode in nodes)
            {
                protocolTreeNode.Sort();
            }
            // OrderBy is deferred, so the roots are re-sorted each time Children is enumerated.
            tree.Children = nodes.OrderBy(x => x.Step.OrderNumber);
            return tree;
        }

        #endregion

        #region Methods

        private static IEnumerable<ExecutableProtocolTreeNode> BuildTreeAndGetRoots(IList<ProtocolStep> steps)
        {
            var roots = steps.Where(x => x.ParentStep == null).ToList();
            var rootNodes = new List<ExecutableProtocolTreeNode>();
            roots.ForEach(x => rootNodes.Add(new ExecutableProtocolTreeNode() {Step = x}));

            var nonRoots = steps.Where(x => x.ParentStep != null).ToList<IProtocolStep>();

            var lookup = new Dictionary<IProtocolStep, ExecutableProtocolTreeNode>();

            // Dictionary.Add throws if the same step appears twice among the non-root steps.
            nonRoots.ForEach(x => lookup.Add(x, new ExecutableProtocolTreeNode() {Step = x}));

            foreach (var node in lookup.Values)
            {
                ExecutableProtocolTreeNode parent;
                // The parent is itself a non-root step. For example, with A a root, B under A and
                // C under B, C is found here and B is found among the roots.
                if (lookup.TryGetValue(node.Step.ParentStep, out parent))
                {
                    node.Parent = parent;
                    parent.Children.Add(node);
                }
                else
                {
                    parent = rootNodes.Find(x => x.Step == node.Step.ParentStep);
                    // A step whose parent is in neither set gets no parent and is left out of the
                    // tree.
                    if (parent != null)
                    {
                        node.Parent = parent;
                        parent.Children.Add(node);
                    }
                }
            }
            return rootNodes;
        }

        #endregion
    }
}
