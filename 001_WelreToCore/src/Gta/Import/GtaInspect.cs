/*
 * Loads a .ydd, a .yft or, for any other extension, a .ydr resource, and turns its drawable
 * geometry into text lines. The drawables to inspect are picked first. Then every model's
 * geometries are walked, and each geometry gives a summary line, up to eight sample vertices and
 * up to 18 indices. Vertex fields beyond position are added only when the matching vertex-flag bit
 * is set. Null drawables, model lists, geometries and index buffers are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CodeWalker.GameFiles;
namespace WelreTo.Core.Gta.Import;
/// <summary>Inspects drawable geometry/vertex data of ydr, ydd and yft files.</summary>
public static class GtaInspect {
  /// <summary>Per geometry: shader + vertex type + flags + first vertices/indices.</summary>
  public static List<string> Geometries(string file, uint hash = 0) {
    var o = new List<string>();
    var raw = File.ReadAllBytes(file);
    IEnumerable<DrawableBase?> ds;
    if (file.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase)) {
      var y = new YddFile();
      RpfFile.LoadResourceFile(y, raw, 165);
      // Hash 0 keeps every drawable. Otherwise a drawable passes only if the dictionary maps the
      // hash to that same drawable, so an unknown hash gives no output.
      ds = (y.Drawables ?? Array.Empty<Drawable>()).Where(d => hash == 0 || (y.Dict != null && y.Dict.TryGetValue(hash, out var t) && t == d));
    } else if (file.EndsWith(".yft", StringComparison.OrdinalIgnoreCase)) {
      var y = new YftFile();
      RpfFile.LoadResourceFile(y, raw, 162);
      // A missing fragment yields a null entry, which the loop skips.
      ds = new DrawableBase?[] { y.Fragment?.Drawable };
    } else {
      var y = new YdrFile();
      RpfFile.LoadResourceFile(y, raw, 165);
      ds = new DrawableBase?[] { y.Drawable };
    }
    foreach (var d in ds) {
      if (d is null) continue;
      foreach (var m in d.AllModels ?? Array.Empty<DrawableModel>()) {
        foreach (var g in m.Geometries ?? Array.Empty<DrawableGeometry>()) {
          // When VertexData is null, the vtype and flags fields print empty.
          o.Add($"shader {g.Shader?.Name} verts {g.VerticesCount} indices {g.IndicesCount} vtype {g.VertexData?.VertexType} flags {g.VertexData?.Info?.Flags:X}");
          var v = g.VertexData;
          if (v is not null) {
            var f = v.Info?.Flags ?? 0;
            // Caps samples at eight; a geometry with 5 vertices prints v0 to v4, and one with none
            // prints nothing.
            for (int i = 0; i < Math.Min(8, v.VertexCount); i++) {
              // Position is always read from component 0, whatever the flags say.
              var line = new System.Text.StringBuilder($"  v{i}: p {v.GetVector3(i, 0)}");
              if ((f & 8u) != 0) line.Append($" n {v.GetVector3(i, 3)}"); // normal
              if ((f & 16u) != 0) { var c = v.GetColour(i, 4); line.Append($" c0 {c.R},{c.G},{c.B},{c.A}"); } // colour 0
              if ((f & 64u) != 0) line.Append($" t0 {v.GetVector2(i, 6)}"); // texcoord 0
              o.Add(line.ToString());
            }
            var idx = g.IndexBuffer?.Indices;
            // Prints only the first 18 indices, comma-separated.
            if (idx is not null) o.Add("  idx " + string.Join(",", idx.Take(18)));
          }
        }
      }
    }
    return o;
  }
}
