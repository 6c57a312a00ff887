namespace NodeRunner.Data.Installation;

/// <summary>A validated GTA V installation.</summary>
public sealed record GameInstallation(string FolderPath, GameEdition Edition, string Source);
