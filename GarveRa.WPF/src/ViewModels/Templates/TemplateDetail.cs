namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>One "LABEL ............ value" line.</summary>
public sealed record TemplateDetailRow(string Label, string Value);

/// <summary>A titled group of detail rows plus optional chips and a note.</summary>
public sealed class TemplateDetailSection(string title)
{
    public string Title { get; } = title;

    public List<TemplateDetailRow> Rows { get; } = [];

    public List<string> Chips { get; } = [];

    /// <summary>
    /// Empty by default, which HasNote treats as no note.
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>Section header text in uppercase.</summary>
    public string HeaderText => Title.ToUpperInvariant();

    public bool HasRows => Rows.Count > 0;

    public bool HasChips => Chips.Count > 0;

    /// <summary>
    /// A note that is only whitespace counts as absent, so the view hides it instead of rendering a
    /// blank note.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    public TemplateDetailSection Row(string label, string value)
    {
        Rows.Add(new TemplateDetailRow(label, value));
        // Returning the section lets callers chain several Row calls when building a section.
        return this;
    }
}

/// <summary>The selected card's detail pane content: warnings banner plus ordered sections.</summary>
public sealed class TemplateDetail
{
    public List<string> Warnings { get; } = [];

    public List<TemplateDetailSection> Sections { get; } = [];
}
