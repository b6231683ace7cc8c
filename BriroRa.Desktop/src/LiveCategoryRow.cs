namespace BriroRa.Desktop;

/// <summary>A row of the live category picker: a pickable category, or a section header.</summary>
internal enum LiveCategoryRow { Item, Header }
