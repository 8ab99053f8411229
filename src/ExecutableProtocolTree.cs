#region

using System.Collections.Generic;

#endregion

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    ///     The class representing the Tree consisting of the First Level of Nodes
    /// </summary>
    public class ExecutableProtocolTree
    {
        /// <summary>
        ///     A List of tree nodes that represent the roots
        /// </summary>
        public IEnumerable<ExecutableProtocolTreeNode> Children { get; set; }
    }
}
