namespace ElriLor.Windows.UI;

/// <summary>Poster: a portrait card; Wide: landscape art with the caption on it; Rank: a poster behind a large number.</summary>
public enum CardKind { Poster, Wide, Rank }
