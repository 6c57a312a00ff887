using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Render;
using NodeRunner.Editor;
using NodeRunner.Editor.Localization;
using Vortice.Direct3D11;

namespace NodeRunner.App.World;

/// <summary>
/// Identifie une texture par sa source <b>et</b> par le hash de son nom — deux <c>.ytd</c> ou plus
/// peuvent avoir une texture homonyme.
/// </summary>
internal readonly record struct TextureKey(string Source,uint NameHash);
