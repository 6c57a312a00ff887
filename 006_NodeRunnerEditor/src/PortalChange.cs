using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Un portail qu'accompagne une modification de pièce.</summary>
public sealed record PortalChange(int Index, InteriorPortal Before, InteriorPortal After);
