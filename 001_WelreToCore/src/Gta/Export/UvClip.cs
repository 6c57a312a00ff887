using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>A keyframed texture offset, ready to be written as a GTA V clip.</summary>
public sealed record UvClip(string Model, int ShaderIndex, GtaAnim Anim);
