using System.Globalization;
using System.Numerics;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace NodeRunner.Editor;

/// Builds LOD props (simplified geometry) and their <c>.ityp</c> entries.
public static class LodModel
{
    /// Props whose box is shorter than this never get a distant model (too small to matter).
    public const float MinSize = 10f;

    /// Share of triangles kept in the low detail model.
    public const float Ratio = 0.25f;

    /// True when an archetype should get a distant LOD model (a *large* map prop).
    public static bool Wanted(Data.Maps.Archetype? type)
    {
        var flat = type != null
            && type.Kind != NodeRunner.Data.Maps.ArchetypeKind.Interior
            && !type.IsShadowOrReflectionProxy
            && type.AssetType is Data.Maps.ArchetypeAssetType.Drawable or Data.Maps.ArchetypeAssetType.Fragment;
        // Size is the box diagonal, not its height: a 6 by 6 by 6 box has a diagonal of about 10.4
        // and qualifies.
        return flat && Vector3.Distance(type!.BoundsMin, type.BoundsMax) >= MinSize;
    }

    /// Name of the LOD twin: the original name in lower case when it is a short plain identifier, else a hash name.
    public static string Name(string name, uint hash)
    {
        var ok = name is { Length: > 0 and <= 50 }
                 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
        // The hash fallback is always eight lowercase hex digits, e.g. nrlod_0000abcd.
        return ok ? name.ToLowerInvariant() + "_nrlod" : $"nrlod_{hash:x8}";
    }

    /// Distance where the distant model takes over from the real one.
    public static float LodDistance(float objectDistance) => Math.Clamp(objectDistance * 4f, 1000f, 3000f);

    /// <summary>Rebuilds a drawable .ydr document as a distant model:
    /// renamed, lower detail models / bounds / lights / joints removed, every LOD distance set high,
    /// lower level flags cleared, and the high detail geometry simplified, dropping parts that are too small.
    /// Throws when some geometry cannot be read.</summary>
    public static string DrawableXml(string modelXml, string name, float ratio = Ratio, float maxError = 0.02f, float smallPart = 0.03f)
    {
        var document = XDocument.Parse(modelXml);
        var drawable = document.Root ?? throw new InvalidDataException("XML vide.");
        if (drawable.Name.LocalName != "Drawable")
        {
            drawable = drawable.Element("Drawable") ?? throw new InvalidDataException("Balise <Drawable> introuvable.");
        }

        // Copying detaches the element from the parsed document and forces the root name to
        // Drawable even when it was found nested.
        drawable = new XElement(drawable) { Name = "Drawable" };
        SetValue(drawable, "Name", name);
        foreach (var tag in new[] { "DrawableModelsMedium", "DrawableModelsLow", "DrawableModelsVeryLow", "Bounds", "Lights", "Joints" })
        {
            drawable.Element(tag)?.Remove();
        }

        foreach (var level in new[] { "High", "Med", "Low", "Vlow" })
        {
            // Missing LOD elements are left absent; SetAttribute only updates elements that
            // already exist.
            SetAttribute(drawable, "LodDist" + level, "9998");
            if (level != "High")
            {
                SetAttribute(drawable, "Flags" + level, "0"); // only HD is drawn
            }
        }

        var models = drawable.Element("DrawableModelsHigh") ?? throw new InvalidDataException("Le modèle n'a pas de géométrie.");
        // Taken before Simplify mutates the models, so the retry at line 78 starts from untouched
        // geometry.
        var backup = new XElement(models);
        // A missing corner reads as zero, and an unreadable attribute as 0 too, which shrinks the
        // size used for the error cap and small part threshold.
        var size = Vector3.Distance(Vec3(drawable.Element("BoundingBoxMin")), Vec3(drawable.Element("BoundingBoxMax")));
        Simplify(models, size, ratio, maxError, smallPart);
        if (!models.Descendants("Geometries").Elements("Item").Any())
        {
            models.ReplaceWith(backup); // dropping small parts removed everything: start again keeping them
            // With smallPart at 0 the minimum part size is 0, so no geometry is dropped for size;
            // only a simplifier result under three indices removes one.
            Simplify(backup, size, ratio, maxError, 0f);
        }

        // The declaration is written by hand because XDocument.ToString omits it; the body is
        // serialized from the drawable element alone.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), drawable).Declaration + "\n" + drawable;
    }

    private static void Simplify(XElement models, float size, float ratio, float maxError, float smallPart)
    {
        // Example: a 50 unit prop with maxError 0.02 gives a 1 unit cap, squared to 1.0. Size is
        // floored at 0.01 so a zero box still gives a positive cap.
        var limit = Math.Pow(Math.Max(size, 0.01f) * maxError, 2.0); // squared world-space error cap

        foreach (var model in models.Elements("Item").ToList())
        {
            foreach (var geometry in model.Element("Geometries")?.Elements("Item").ToList() ?? [])
            {
                if (!SimplifyGeometry(geometry, size * smallPart, ratio, limit))
                {
                    geometry.Remove();
                }
            }

            if (model.Element("Geometries") is not { } kept || !kept.Elements("Item").Any())
            {
                model.Remove();
            }
        }
    }

    /// Reduces the triangles of a geometry; false when the geometry should be removed.
    private static bool SimplifyGeometry(XElement geometry, float minSize, float ratio, double limit)
    {
        var vertices = geometry.Element("VertexBuffer");
        var layout = vertices?.Element("Data");
        var faces = geometry.Element("IndexBuffer")?.Element("Data");
        if (vertices is null || layout is null || faces is null)
        {
            return true;
        }

        // Only the first layout column is checked, because ParsePosition and ReplacePosition read
        // and rewrite the leading three numbers of each row.
        var front = vertices.Element("Layout")?.Elements().FirstOrDefault()?.Name.LocalName;
        if (front != "Position") // position is not the first column: left untouched
        {
            return true;
        }

        var rows = Rows(layout.Value);
        var rows2 = vertices.Element("Data2") is { } extra ? Rows(extra.Value) : null;
        var positions = rows.Select(r => ParsePosition(r)).ToArray();

        var all = faces.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => int.Parse(v, CultureInfo.InvariantCulture))
            .ToArray();
        // Fewer than three indices keeps the geometry unchanged; any index outside the vertex rows
        // removes it.
        if (all.Length < 3 || all.Any(i => (uint)i >= positions.Length))
        {
            // The unsigned cast also rejects negative indices in the same comparison.
            return all.Length >= 3; // indices outside the geometry: nothing safe to do
        }

        // A part smaller than the minimum size is dropped outright.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var index in all)
        {
            lo = Vector3.Min(lo, positions[index]);
            hi = Vector3.Max(hi, positions[index]);
        }

        if (Vector3.Distance(lo, hi) < minSize)
        {
            return false;
        }

        // Integer division counts whole triangles first: 1000 indices give 333 triangles, times
        // 0.25 rounds to 83. The target is never below 4.
        var target = Math.Max(4, (int)float.Round(all.Length / 3 * ratio));
        var (kept, vertex, moved) = ModelSimplifier.Simplify(positions, all, target, limit);
        if (vertex.Length < 3)
        {
            return false;
        }

        // Rows whose position did not move keep their original text, so the other columns and
        // number formatting stay byte for byte.
        string Row(string[] source, int v) => moved[v] == positions[v] ? source[v] : ReplacePosition(source[v], moved[v]);

        layout.Value = "\n" + string.Join("\n", kept.Select(v => Row(rows, v))) + "\n";
        // A second buffer is kept only when it has one row per vertex; otherwise its rows could
        // not follow the same kept indices and it is removed.
        if (rows2 is not null && rows2.Length == rows.Length)
        {
            vertices.Element("Data2")!.Value = "\n" + string.Join("\n", kept.Select(v => Row(rows2, v))) + "\n";
        }
        else
        {
            vertices.Element("Data2")?.Remove();
        }

        // Indices are written 24 per line.
        faces.Value = "\n" + string.Join("\n", vertex.Chunk(24).Select(row => string.Join(" ", row))) + "\n";
        return true;
    }

    /// Trimmed, non-empty lines of a buffer.
    private static string[] Rows(string text)
        => text.Split('\n').Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();

    /// The position of a vertex row (three spaces separate it from the next column).
    private static Vector3 ParsePosition(string row)
    {
        // Columns are separated by three spaces and values within a column by one, so the first
        // chunk holds the position.
        var parts = row.Split("   ")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            throw new InvalidDataException("Sommet illisible dans le modèle.");
        }

        return new Vector3(Number(parts[0]), Number(parts[1]), Number(parts[2]));
    }

    private static string ReplacePosition(string row, Vector3 p)
    {
        // When no column separator exists the whole row is the position and is replaced entirely.
        var split = row.IndexOf("   ", StringComparison.Ordinal);
        var head = $"{F(p.X)} {F(p.Y)} {F(p.Z)}";
        return split < 0 ? head : head + row[split..];
    }

    private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string F(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    private static Vector3 Vec3(XElement? e) => e is null
        ? Vector3.Zero
        : new Vector3(Attr(e, "x"), Attr(e, "y"), Attr(e, "z"));

    private static float Attr(XElement e, string name)
        => float.TryParse((string?)e.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

    private static void SetValue(XElement parent, string name, string value)
    {
        var element = parent.Element(name);
        if (element is not null)
        {
            element.Value = value;
        }
        else
        {
            // A missing element is added as the first child.
            parent.AddFirst(new XElement(name, value));
        }
    }

    private static void SetAttribute(XElement parent, string name, string value)
    {
        var element = parent.Element(name);
        if (element != null)
        {
            element.SetAttributeValue("value", value);
        }
    }

    /// <summary><c>.ityp</c> content defining each LOD drawable, referenced by its own LOD name.</summary>
    public static string TypesXml(string name, IEnumerable<LodType> types)
    {
        string V(string tag, Vector3 v) => $"<{tag} x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\" />";
        // Escape covers the XML special characters so names cannot break the generated markup.
        string T(string text) => SecurityElement.Escape(text) ?? text;

        var items = new StringBuilder();
        foreach (var item in types)
        {
            var centre = (item.BoxMin + item.BoxMax) * 0.5f;
            items.Append($"""
                  <Item type="CBaseArchetypeDef">
                   <lodDist value="{F(item.LodDistance)}" />
                   <flags value="0" />
                   <specialAttribute value="0" />
                   {V("bbMin", item.BoxMin)}
                   {V("bbMax", item.BoxMax)}
                   {V("bsCentre", centre)}
                   <bsRadius value="{F(Vector3.Distance(item.BoxMin, item.BoxMax) * 0.5f)}" />
                   <hdTextureDist value="5" />
                   <name>{T(item.Name)}</name>
                   <textureDictionary>{T(item.TextureDictionary)}</textureDictionary>
                   <clipDictionary />
                   <drawableDictionary />
                   <physicsDictionary />
                   <assetType>ASSET_TYPE_DRAWABLE</assetType>
                   <assetName>{T(item.Name)}</assetName>
                   <extensions />
                  </Item>

                """);
        }

        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <CMapTypes>
             <extensions />
             <archetypes>
            {items} </archetypes>
             <name>{T(name)}</name>
             <dependencies />
             <compositeEntityTypes />
            </CMapTypes>
            """;
    }

    /// One archetype copied to the low detail .ityp.
    public sealed record LodType(string Name, string TextureDictionary, float LodDistance, Vector3 BoxMin, Vector3 BoxMax);
}
