namespace NodeRunner.Data.Models;

/// <summary>Where a model is loaded from: its path, model hash and optional texture dictionary hash.</summary>
public readonly record struct ModelLocation(string? Path, uint ModelHash, uint TextureDictionaryHash = 0);
