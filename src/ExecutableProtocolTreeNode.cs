#region

using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

#endregion

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    ///     A Tree node representing a single step and containing the children steps.
    /// </summary>
    public class ExecutableProtocolTreeNode
    {
        #region Constructors and Destructors

        public ExecutableProtocolTreeNode()
        {
            Children = new List<ExecutableProtocolTreeNode>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     A List containing the children of a node
        /// </summary>
        public IList<ExecutableProtocolTreeNode> Children { get; set; }

        /// <summary>
        ///     The parent node
        /// </summary>
        public ExecutableProtocolTreeNode Parent { get; set; }

        /// <summary>
        ///     The Step of a node; only hold a limited amount of information
        /// </summary>
        public IProtocolStep Step { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Gets the child nodes.
        /// </summary>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        /// <returns></returns>
        public IEnumerable<ExecutableProtocolTreeNode> GetChildNodes(bool recursive = false)
        {
            // Recursive results come depth by depth per branch: all direct children first, then
            // each child's descendants in turn. For children A and B, where A has A1, the list is
            // A, B, A1.
            if (recursive)
            {
                var childNodes = new List<ExecutableProtocolTreeNode>();
                Collect(this, childNodes);
                return childNodes;
            }
            else
            {
                // The live Children list is returned, so changes by the caller alter this node.
                return Children;
            }
        }

        /// <summary>
        ///     Sorts this node's children, accorded to their order and sorts their children
        /// </summary>
        public void Sort()
        {
            Sort(this);
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Sorts the specified node ascending in terms of order number.
        /// </summary>
        /// <param name="node">The node; inplace sort the children according to order number</param>
        private static void Sort(ExecutableProtocolTreeNode node)
        {
            // A null or empty Children list ends the recursion.
            if (node.Children == null || node.Children.Count == 0)
                return;
            // Children is replaced by a new list rather than sorted in place, so references held
            // to the old list keep the old order. OrderBy is stable, so steps with equal order
            // numbers keep their insertion order.
            node.Children = node.Children.OrderBy(x => x.Step.OrderNumber).ToList();
            foreach (var childNode in node.Children)
                Sort(childNode);
        }


        private static void Collect(ExecutableProtocolTreeNode node, List<ExecutableProtocolTreeNode> children)
        {
            // Unlike Sort, this does not check for a null Children list and would throw if the
            // setter put null there.
            if (node == null || node.Children.Count == 0)
                return;

            children.AddRange(node.Children);
            foreach (var childNode in node.Children)
                Collect(childNode, children);
        }

        #endregion
    }
}
