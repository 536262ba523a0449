/*
 * Builds a searchable, keyboard-navigable tree from a DataCollectionSummary. The constructor
 * converts the summary tree into node view models and annotates each node. The format comes from
 * parentheses in the label. The "why" text comes from the best token-matched plain-language item,
 * or is inherited from the parent. One cadence line is shared by every node. The constructor also
 * fills the filter chips and the why and help statement lists. ApplySearch sets IsVisible and
 * IsExpanded on the nodes. MoveSelection and EnsureSelectionVisible then work on the nodes
 * FlattenVisible yields, so selection follows what search and expansion leave on screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quadenix.Bootstrapper;

public sealed class TransparencyViewModel : INotifyPropertyChanged
{
    private readonly List<TransparencyTreeNodeViewModel> allNodes;

    /// <summary>
    /// This is null until the constructor's ApplySearch call selects the first visible node.
    /// </summary>
    private TransparencyTreeNodeViewModel selectedNode;
    private string summaryIntro = string.Empty;

    public TransparencyViewModel(DataCollectionSummary summary)
    {
        SummaryIntro = BuildSummaryIntro(summary.HowWeCollect);
        HowWeCollect = new ObservableCollection<string>(summary.HowWeCollect);

        // When the root has children, they become the top level and the root itself is not shown.
        // A childless root is shown alone, so TreeNodes is never empty.
        var treeRoots = summary.Root.Children.Count > 0
            ? summary.Root.Children
            : new List<DataCollectionTreeNode> { summary.Root };

        // ToDictionary throws ArgumentException when two titles normalise to the same key. For
        // example, "Usage data" and "usage-data!" both become "usage data".
        var plainItemMap = BuildPlainItemMap(summary.PlainItems);
        // This is the first HowWeCollect line containing "interval", matched case-insensitively.
        // Every node gets the same value, and null becomes empty in BuildNode.
        var collectionCadence = ExtractCollectionCadence(summary.HowWeCollect);

        TreeNodes = new ObservableCollection<TransparencyTreeNodeViewModel>(
            treeRoots.Select(node => BuildNode(node, null, plainItemMap, collectionCadence)));

        // Chips are built from the top-level labels only.
        FilterChips = new ObservableCollection<string>(
            TreeNodes.Select(node => node.Label).ToList());

        allNodes = Flatten(TreeNodes).ToList();

        WhyStatements = new ObservableCollection<string>(ExtractWhyStatements(summary.PlainItems));
        HelpStatements = new ObservableCollection<string>(ExtractHelpStatements(summary.PlainItems));

        // With an empty query every node is visible, top-level nodes are expanded, deeper nodes
        // are collapsed, and the first top-level node becomes selected.
        ApplySearch(string.Empty);
    }

    public ObservableCollection<string> HowWeCollect { get; }
    public ObservableCollection<TransparencyTreeNodeViewModel> TreeNodes { get; }
    public ObservableCollection<string> FilterChips { get; }
    public ObservableCollection<string> WhyStatements { get; }
    public ObservableCollection<string> HelpStatements { get; }

    public string SummaryIntro
    {
        get => summaryIntro;
        private set
        {
            summaryIntro = value;
            OnPropertyChanged(nameof(SummaryIntro));
        }
    }

    public TransparencyTreeNodeViewModel SelectedNode
    {
        get => selectedNode;
        private set
        {
            selectedNode = value;
            OnPropertyChanged(nameof(SelectedNode));
        }
    }

    public void ApplySearch(string query)
    {
        var trimmed = (query ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // Clearing a search expands only the top level and collapses every deeper level.
            foreach (var node in TreeNodes)
            {
                node.IsVisible = true;
                node.IsExpanded = true;
                ResetVisibility(node);
            }

            EnsureSelectionVisible();
            return;
        }

        // Matching is a case-insensitive substring test on the label, so "loc" matches "Location
        // (GPS)".
        var lowered = trimmed.ToLowerInvariant();
        foreach (var node in TreeNodes)
            ApplySearchRecursive(node, lowered);

        EnsureSelectionVisible();
    }

    public void SelectNode(TransparencyTreeNodeViewModel node)
    {
        // Reselecting the current node does nothing and raises no change notification.
        if (ReferenceEquals(SelectedNode, node))
            return;

        // Callers pass a non-null node: the old selection is cleared before the new node is
        // dereferenced.
        if (SelectedNode != null)
            SelectedNode.IsSelected = false;

        SelectedNode = node;
        SelectedNode.IsSelected = true;
    }

    public void MoveSelection(int direction)
    {
        var visibleNodes = GetVisibleNodes().ToList();
        if (visibleNodes.Count == 0)
            return;

        // With no selection, or a selection hidden by search or collapse, the first visible node
        // is chosen and direction is ignored.
        if (SelectedNode == null)
        {
            SelectNode(visibleNodes[0]);
            return;
        }

        var currentIndex = visibleNodes.IndexOf(SelectedNode);
        if (currentIndex < 0)
        {
            SelectNode(visibleNodes[0]);
            return;
        }

        // The index is clamped rather than wrapped. With 4 visible nodes and the selection at
        // index 3, +1 stays at 3, -1 from index 0 stays at 0, and +2 from index 1 lands on 3.
        var nextIndex = Math.Max(0, Math.Min(visibleNodes.Count - 1, currentIndex + direction));
        SelectNode(visibleNodes[nextIndex]);
    }

    public void ToggleSelectedExpansion()
    {
        // Leaf nodes and an empty selection are left untouched.
        if (SelectedNode == null || SelectedNode.Children.Count == 0)
            return;

        SelectedNode.IsExpanded = !SelectedNode.IsExpanded;
    }

    private void ResetVisibility(TransparencyTreeNodeViewModel node)
    {
        foreach (var child in node.Children)
        {
            child.IsVisible = true;
            // Descendants are reset to collapsed so a cleared search shows only the top level plus
            // its direct children.
            child.IsExpanded = false;
            ResetVisibility(child);
        }
    }

    /// <summary>
    /// Every child is visited before the node decides, with no short-circuit, so flags are updated
    /// throughout the subtree. A node shows if it or any descendant matches, and expands only when
    /// a descendant matches. A matching leaf therefore opens its ancestors, while a matching parent
    /// with no matching children stays collapsed.
    /// </summary>
    private bool ApplySearchRecursive(TransparencyTreeNodeViewModel node, string query)
    {
        var selfMatches = node.Label.ToLowerInvariant().Contains(query);
        var childMatches = false;

        foreach (var child in node.Children)
        {
            if (ApplySearchRecursive(child, query))
                childMatches = true;
        }

        node.IsVisible = selfMatches || childMatches;
        node.IsExpanded = childMatches;
        return node.IsVisible;
    }

    /// <summary>
    /// Nodes are yielded in display order: depth-first, each parent before its children, and only
    /// below visible, expanded parents.
    /// </summary>
    private IEnumerable<TransparencyTreeNodeViewModel> GetVisibleNodes()
    {
        foreach (var root in TreeNodes)
        {
            foreach (var visible in FlattenVisible(root))
                yield return visible;
        }
    }

    /// <summary>
    /// When the selected node is hidden by a search, or by the collapse that clearing one brings,
    /// it moves to the first visible node. When nothing matches, the selection is cleared.
    /// </summary>
    private void EnsureSelectionVisible()
    {
        var visibleNodes = GetVisibleNodes().ToList();
        if (visibleNodes.Count == 0)
        {
            if (SelectedNode != null)
            {
                SelectedNode.IsSelected = false;
                SelectedNode = null;
            }

            return;
        }

        if (SelectedNode == null || !visibleNodes.Contains(SelectedNode))
            SelectNode(visibleNodes[0]);
    }

    private IEnumerable<TransparencyTreeNodeViewModel> FlattenVisible(TransparencyTreeNodeViewModel node)
    {
        // A hidden node hides its whole subtree. A collapsed visible node yields only itself.
        if (!node.IsVisible)
            yield break;

        yield return node;
        if (!node.IsExpanded)
            yield break;

        foreach (var child in node.Children)
        {
            foreach (var visibleChild in FlattenVisible(child))
                yield return visibleChild;
        }
    }

    /// <summary>
    /// A label like "Device model (text)" gets the format "text", and a label without parentheses
    /// gets "varies". When no plain item matches or its why text is blank, the parent's Why is
    /// used, so text cascades downward. A top-level node without a match gets an empty string.
    /// </summary>
    private TransparencyTreeNodeViewModel BuildNode(
        DataCollectionTreeNode node,
        TransparencyTreeNodeViewModel? parent,
        IReadOnlyDictionary<string, PlainLanguageItem> plainItemMap,
        string collectionCadence)
    {
        var format = ExtractFormat(node.Label);
        var plainItem = FindPlainItem(node.Label, plainItemMap);
        var why = plainItem != null ? ExtractWhy(plainItem) : null;
        if (string.IsNullOrWhiteSpace(why) && parent != null)
            why = parent.Why;

        var current = new TransparencyTreeNodeViewModel(
            displayLabel: node.Label,
            format: format ?? "varies",
            why: why ?? string.Empty,
            frequency: collectionCadence ?? string.Empty,
            parent: parent);

        // Children are built after their parent exists, so each child can read the parent's
        // already resolved Why.
        foreach (var childSource in node.Children)
            current.Children.Add(BuildNode(childSource, current, plainItemMap, collectionCadence));

        return current;
    }

    private static IEnumerable<TransparencyTreeNodeViewModel> Flatten(IEnumerable<TransparencyTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Flatten(node.Children))
                yield return child;
        }
    }

    private static IReadOnlyDictionary<string, PlainLanguageItem> BuildPlainItemMap(
        IEnumerable<PlainLanguageItem> items)
    {
        return items.ToDictionary(item => Normalize(item.Title), item => item);
    }

    /// <summary>
    /// The score is the number of normalised tokens shared by the label and the item title. For
    /// "Crash reports (minidump)", the title "Crash reports" scores 2. Only a strictly higher score
    /// replaces the best, so ties keep the item met first in enumeration order. A best score of 0
    /// returns null.
    /// </summary>
    private static PlainLanguageItem? FindPlainItem(
        string label,
        IReadOnlyDictionary<string, PlainLanguageItem> plainItemMap)
    {
        var labelTokens = Tokenize(label);
        var bestScore = 0;
        PlainLanguageItem? best = null;

        foreach (var candidate in plainItemMap.Values)
        {
            var candidateTokens = Tokenize(candidate.Title);
            var score = candidateTokens.Intersect(labelTokens).Count();
            if (score <= bestScore)
                continue;

            bestScore = score;
            best = candidate;
        }

        return bestScore > 0 ? best : null;
    }

    /// <summary>
    /// This returns the first description line that starts with "This " after trimming, compared
    /// case-insensitively, and otherwise the item's whole Description.
    /// </summary>
    private static string? ExtractWhy(PlainLanguageItem item)
    {
        foreach (var line in item.DescriptionLines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("This ", StringComparison.OrdinalIgnoreCase))
                return trimmed;
        }

        return item.Description;
    }

    private static string? ExtractCollectionCadence(IEnumerable<string> howWeCollect)
    {
        return howWeCollect.FirstOrDefault(line =>
            line.IndexOf("interval", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string? ExtractFormat(string label)
    {
        // Only the first parenthesised group counts, trimmed. "A (x) (y)" gives "x" and "A ( y )"
        // gives "y", while "()" does not match because at least one character is required.
        var match = Regex.Match(label, @"\(([^)]+)\)");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static string BuildSummaryIntro(IEnumerable<string> howWeCollect)
    {
        var firstLine = howWeCollect.FirstOrDefault();
        return string.IsNullOrWhiteSpace(firstLine)
            ? string.Empty
            : firstLine;
    }

    /// <summary>
    /// Each item contributes at most one line: its first non-blank line that does not start with
    /// "This ". An item without such a line contributes nothing.
    /// </summary>
    private static IEnumerable<string> ExtractWhyStatements(IEnumerable<PlainLanguageItem> items)
    {
        foreach (var item in items)
        {
            foreach (var line in item.DescriptionLines)
            {
                if (line.StartsWith("This ", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(line))
                    continue;

                yield return line;
                break;
            }
        }
    }

    /// <summary>
    /// This is the counterpart of ExtractWhyStatements: each item contributes its first line
    /// starting with "This ", if it has one.
    /// </summary>
    private static IEnumerable<string> ExtractHelpStatements(IEnumerable<PlainLanguageItem> items)
    {
        foreach (var item in items)
        {
            foreach (var line in item.DescriptionLines)
            {
                if (!line.StartsWith("This ", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(line))
                    continue;

                yield return line;
                break;
            }
        }
    }

    /// <summary>
    /// This lowercases the value, turns each run of non-word characters into one space, and trims.
    /// For example, "Crash-Reports (v2)" becomes "crash reports v2". Underscores are word
    /// characters and are kept.
    /// </summary>
    private static string Normalize(string value)
    {
        return Regex.Replace(value.ToLowerInvariant(), @"[^\w]+", " ").Trim();
    }

    /// <summary>
    /// Repeated words collapse in the set, so each shared word adds at most 1 to a match score.
    /// </summary>
    private static HashSet<string> Tokenize(string value)
    {
        return Normalize(value)
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This is raised on every set, even when the value did not change.
    /// </summary>
    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
