namespace BriroRa.Core;

/// <summary>A single episode of a series.</summary>
public sealed record Episode(
    string Id,
    string Title,
    int Season,
    int Number,
    string Extension,
    string Plot,
    string Image,
    int DurationSeconds,
    long Added = 0);
