/*
 * Models one node in a tree of sites, teams, drives and folders, with a parent link and an
 * observable child list. A node can hold a single placeholder child, and the node can detect it.
 */
using System.Collections.ObjectModel;

namespace Elsatra.Models;

public enum NodeType
{
    Root,
    SharePointSite,
    Team,
    OneDrive,
    DocumentLibrary,
    Folder,
    HubSite
}

public class ElsatraTreeNode
{
    public string Title { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string WebUrl { get; set; } = string.Empty;
    public string DriveId { get; set; } = string.Empty;
    public ObservableCollection<ElsatraTreeNode> Children { get; } = new();
    public ElsatraTreeNode? Parent { get; set; }
    public NodeType NodeType { get; set; }
    /// <summary>
    /// True only when the sole child is the placeholder from AddDummyChild, which has Root type and
    /// the marker Id.
    /// </summary>
    public bool HasDummyChild => Children.Count == 1 && Children[0].NodeType == NodeType.Root && Children[0].Id == "__dummy__";

    public void AddDummyChild()
    {
        Children.Add(new ElsatraTreeNode
        {
            Title = string.Empty,
            Id = "__dummy__",
            NodeType = NodeType.Root
        });
    }
}
