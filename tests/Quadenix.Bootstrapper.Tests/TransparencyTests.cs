/*
 * Tests load the summary markdown copied beside the test binaries, parse it with
 * DataCollectionSummaryParser and wrap the result in TransparencyViewModel. They then check the
 * tree's labels, formats, inherited whys, search visibility, selection moves and expansion
 * toggles. Other tests feed small inline markdown strings straight to the parser to pin down its
 * fallbacks and indentation rules. Each test builds its own model, so selection and expansion
 * state never carry from one test to the next.
 */
using Quadenix.Bootstrapper;
using Xunit;

// Job 8: the shipped summary parsed into the transparency tree, and the rules of its search,
// selection and keyboard moves.
public class TransparencyTests
{
    private static TransparencyViewModel Shipped()
    {
        // The file must be copied to the output folder under Assets/data. If it is not,
        // File.ReadAllText throws and every test that calls Shipped fails.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "data", "DATA_COLLECTION_SUMMARY.md");
        return new TransparencyViewModel(DataCollectionSummaryParser.Parse(File.ReadAllText(path)));
    }

    /// <summary>
    /// Only roots and their direct children are searched, with each root prepended to its own
    /// children, so a grandchild label is never found. Single throws if a label is missing or
    /// repeated at those two levels.
    /// </summary>
    private static TransparencyTreeNodeViewModel Node(TransparencyViewModel model, string label) =>
        model.TreeNodes.SelectMany(root => root.Children.Prepend(root)).Single(node => node.Label == label);

    [Fact]
    public void Shipped_summary_gives_roots_chips_formats_whys_and_frequency()
    {
        var model = Shipped();

        Assert.Equal(["Device health (JSON)", "Crash reports (minidump)", "Feature usage (CSV)"], model.TreeNodes.Select(node => node.Label));
        Assert.Equal(model.TreeNodes.Select(node => node.Label), model.FilterChips);
        var device = model.TreeNodes[0];
        // Format is the text in the label's trailing parentheses: "Device health (JSON)" gives
        // "JSON", and "(text)" below gives "text".
        Assert.Equal("JSON", device.Format);
        Assert.Equal("This helps us tune Quadenix to your system.", device.Why);
        Assert.Equal("Data is sent in small batches at a fixed 24-hour interval.", device.Frequency);
        // Shares no word with any item: inherits the parent's why.
        var windows = Node(model, "Windows version (text)");
        Assert.Equal("text", windows.Format);
        Assert.Same(device, windows.Parent);
        Assert.Equal(device.Why, windows.Why);
        // Shares "crash" with "Crash reports": its own match.
        Assert.Equal("This lets us find and fix the fault.", Node(model, "Crash stack (JSON)").Why);
        // A freshly built model selects the first root.
        Assert.Same(device, model.SelectedNode);
        Assert.True(device.IsSelected);
    }

    [Fact]
    public void Search_keeps_matches_and_ancestors_visible_and_moves_the_selection_and_no_match_clears_it()
    {
        var model = Shipped();
        var device = model.TreeNodes[0];
        var crash = model.TreeNodes[1];

        // The search text is trimmed and matched without regard to case, so "  STACK " still
        // matches "Crash stack". The matching root is expanded to show its child, while the child
        // itself stays collapsed. Roots with no match are hidden, and the selection leaves the
        // hidden device root for the crash root.
        model.ApplySearch("  STACK ");

        Assert.True(crash.IsVisible);
        Assert.True(crash.IsExpanded);
        Assert.True(crash.Children[0].IsVisible);
        Assert.False(crash.Children[0].IsExpanded);
        Assert.False(device.IsVisible);
        Assert.False(device.Children[0].IsVisible);
        Assert.False(model.TreeNodes[2].IsVisible);
        Assert.Same(crash, model.SelectedNode);
        Assert.False(device.IsSelected);

        // When nothing matches, no node is selected and the old node's IsSelected flag is cleared
        // too.
        model.ApplySearch("nothing like this");

        Assert.Null(model.SelectedNode);
        Assert.False(crash.IsSelected);
    }

    [Fact]
    public void Clearing_the_search_expands_roots_and_collapses_deeper_levels()
    {
        var model = Shipped();
        model.ApplySearch("stack");
        // The child is expanded by hand so the test can show that clearing resets deeper levels
        // instead of keeping their earlier state.
        model.TreeNodes[1].Children[0].IsExpanded = true;

        model.ApplySearch(string.Empty);

        Assert.All(model.TreeNodes, root => Assert.True(root.IsVisible && root.IsExpanded));
        Assert.All(model.TreeNodes.SelectMany(root => root.Children), child => Assert.True(child.IsVisible && !child.IsExpanded));
    }

    [Fact]
    public void MoveSelection_walks_visible_nodes_and_clamps_at_both_ends()
    {
        var model = Shipped();

        // Moving up from the first node clamps to it and does not wrap.
        model.MoveSelection(-1);
        Assert.Equal("Device health (JSON)", model.SelectedNode.Label);
        // Moving down enters the expanded root's first child, so the walk is depth-first over
        // visible nodes.
        model.MoveSelection(1);
        Assert.Equal("Hardware profile (JSON)", model.SelectedNode.Label);

        // Collapsing the device root hides the selected Hardware profile child, and the next
        // downward move lands on the device root.
        model.TreeNodes[0].IsExpanded = false;
        model.MoveSelection(1);
        Assert.Equal("Device health (JSON)", model.SelectedNode.Label);

        // Ten steps overshoot the visible list, and the walk stops on the last root.
        for (var i = 0; i < 10; i++)
        {
            model.MoveSelection(1);
        }

        Assert.Equal("Feature usage (CSV)", model.SelectedNode.Label);
    }

    [Fact]
    public void ToggleSelectedExpansion_flips_a_parent_and_leaves_a_leaf()
    {
        var model = Shipped();
        var device = model.TreeNodes[0];

        // The device root is selected by default, so this toggle collapses it.
        model.ToggleSelectedExpansion();
        Assert.False(device.IsExpanded);

        var leaf = model.TreeNodes[2];
        model.SelectNode(leaf);
        // Toggling a node with no children leaves it expanded, and selecting it cleared the device
        // root's flag.
        model.ToggleSelectedExpansion();
        Assert.True(leaf.IsExpanded);
        Assert.False(device.IsSelected);
    }

    [Fact]
    public void Summary_without_headings_gives_empty_lists_and_the_default_root()
    {
        // With no headings, both lists are empty, the root falls back to "Data Collection" and its
        // format is "varies".
        var summary = DataCollectionSummaryParser.Parse("Nothing but text.");

        Assert.Empty(summary.PlainItems);
        Assert.Empty(summary.HowWeCollect);
        Assert.Equal("Data Collection", summary.Root.Label);
        var model = new TransparencyViewModel(summary);
        Assert.Equal("varies", Assert.Single(model.TreeNodes).Format);
    }

    [Fact]
    public void Unclosed_fence_gives_the_default_root()
    {
        // Because the fence is never closed, the tree block is ignored and the default root has no
        // children.
        var summary = DataCollectionSummaryParser.Parse("## Technical Tree View\n```\nRoot\n├─ Branch (JSON)\n");

        Assert.Equal("Data Collection", summary.Root.Label);
        Assert.Empty(summary.Root.Children);
    }

    [Fact]
    public void Tree_depth_follows_three_space_indentation_and_box_drawing_and_skips_decoration()
    {
        // The first line is the root, and unindented lines become its children. Each three spaces,
        // or each "│  " column, adds one level. A bare "│" line and a "──────" rule are skipped.
        // CRLF line breaks parse the same as LF.
        var markdown = string.Join("\r\n",
            "## Technical Tree View",
            "```",
            "Root",
            "Spaces",
            "   One",
            "      Two",
            "│",
            "├─ Boxes",
            "│  ├─ Child",
            "│  │  └─ Grandchild",
            "│  ──────",
            "└─ Last",
            "```");

        var root = DataCollectionSummaryParser.Parse(markdown).Root;

        Assert.Equal("Root", root.Label);
        Assert.Equal(["Spaces", "Boxes", "Last"], root.Children.Select(node => node.Label));
        Assert.Equal("Two", root.Children[0].Children.Single().Children.Single().Label);
        Assert.Equal("Grandchild", root.Children[1].Children.Single().Children.Single().Label);
    }

    [Fact]
    public void Plain_items_end_at_the_next_heading_and_blank_lines_leave_descriptions()
    {
        // An item starts at "1) **Title**", and its description lines are joined with single
        // spaces across blank lines. The item ends at the next heading, so "2) **Not an item**"
        // under How we collect is not an item. Bullets there become HowWeCollect entries with the
        // dash removed.
        var summary = DataCollectionSummaryParser.Parse(string.Join("\n",
            "## Plain-Language Summary",
            "### What we collect",
            "1) **Logs**",
            "Error lines.",
            "",
            "This finds faults.",
            "### How we collect it",
            "- Hourly interval.",
            "2) **Not an item**"));

        var item = Assert.Single(summary.PlainItems);
        Assert.Equal("Logs", item.Title);
        Assert.Equal("Error lines. This finds faults.", item.Description);
        Assert.Equal(["Hourly interval."], summary.HowWeCollect);
    }
}
