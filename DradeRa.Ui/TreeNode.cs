using System.Collections.Generic;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

public sealed class TreeNode
{
    public string Name { get; set; } = "";

    /// <summary>Full path inside the archive, "" for the tree root.</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so nodes can be iterated or filled without a null check.
    /// </summary>
    public List<TreeNode> Children { get; set; } = new();

    /// <summary>Files at this level (not counting descendants).</summary>
    public int FileCount { get; set; }
}
