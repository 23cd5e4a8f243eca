namespace WelveLia.Export.TipTapToDocx.StepsTable;

/// <summary>
/// One resolved column of the steps table: a key, the title to render in the header row and
/// whether it's shown at all. Standard columns always have a non-null title (their key falls back
/// to the <see cref="StepsTableConfig.DefaultTitles"/> dictionary); custom columns take the
/// admin-typed title from the saved config. <see cref="Custom"/> distinguishes the two so the
/// builder knows which cells to populate.
/// </summary>
public sealed record StepColumn(string Key, string Title, bool Visible, bool Custom);
