namespace WelveLia.ViewModels.Notation;

/// <summary>A notation with its elements.</summary>
public record NotationViewModel(int Id, string Name, IEnumerable<NotationElementViewModel> Elements);

/// <summary>An element of a notation: id, name and shown name.</summary>
public record NotationElementViewModel(int Id, string Name, string DisplayName);
