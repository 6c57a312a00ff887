using System.Numerics;
using System.Xml;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;

namespace WelreTo.Core.Gta.Forge;

/// <summary>
/// Pieces shared by several creators — skeleton resolution, addressing weapons.meta
/// items, serialising XML, and the exporter's compile-and-verify step.
/// </summary>
public static class ForgeCommon
{
    /// <summary>Safe asset name: lowercase, letters, digits and '_' kept, anything else becomes '_'.</summary>
    public static string SafeName(string s) =>
        new((s ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// A skeleton's bones with skeleton-space positions. Each bone's local rotation and
    /// translation are combined with its parent's transform.
    /// Empty when the skeleton or its bone table is missing.
    /// </summary>
    public static List<ForgeBone> Bones(Skeleton? skel)
    {
        var bones = new List<ForgeBone>();
        var arr = skel?.Bones?.Items;
        if (arr is null) return bones;

        var world = new Matrix4x4[arr.Length];
        for (int i = 0; i < arr.Length; i++)
        {
            var b = arr[i];
            var local = Matrix4x4.CreateFromQuaternion(
                            new Quaternion(b.Rotation.X, b.Rotation.Y, b.Rotation.Z, b.Rotation.W)) *
                        Matrix4x4.CreateTranslation(b.Translation.X, b.Translation.Y, b.Translation.Z);
            int parent = b.ParentIndex;
            // A parent is used only when its index is lower, so its transform is already computed;
            // a forward or out-of-range parent leaves the bone in its local space. Row-vector
            // order: local first, then the parent's world transform.
            world[i] = parent >= 0 && parent < i ? local * world[parent] : local;
            bones.Add(new ForgeBone(b.Name, b.Tag, i, parent, world[i].Translation));
        }
        return bones;
    }

    /// <summary>
    /// Find item <paramref name="xpath"/> in <paramref name="file"/>, searching the
    /// text files the game yields in order. Returns the element and where it was
    /// found (null and from = null when not found).
    /// </summary>
    public static XmlElement? FindItem(GameFiles game, string file, string hint, string xpath, out string? from)
    {
        from = null;
        foreach (var (src, text) in game.ReadTextFiles(file, hint))
        {
            var doc = new XmlDocument();
            // Files that are not valid XML are skipped, so the search continues with the next
            // source.
            try { doc.LoadXml(text); }
            catch { continue; }
            // The first match wins, so earlier files from ReadTextFiles take precedence.
            if (doc.SelectSingleNode(xpath) is XmlElement el) { from = src; return el; }
        }
        return null;
    }

    /// <summary>Set or create a child element's text (component flags, AmmoInfo names).</summary>
    public static void SetChild(XmlElement item, string name, string value)
    {
        // Reuses only the first child with this name; if none exists, one is appended at the end
        // of the item.
        XmlElement? el = item[name];
        if (el is null) { el = item.OwnerDocument!.CreateElement(name); item.AppendChild(el); }
        el.InnerText = value;
    }

    /// <summary>Pretty UTF-8 serialisation of an XML document.</summary>
    public static string Pretty(XmlDocument doc)
    {
        var sb = new System.Text.StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings
               { Indent = true, IndentChars = "  ", OmitXmlDeclaration = false, Encoding = System.Text.Encoding.UTF8 }))
            doc.Save(w);
        // The writer reports the StringBuilder's UTF-16 encoding in the declaration, so it is
        // rewritten to match the UTF-8 setting.
        return sb.ToString().Replace("encoding=\"utf-16\"", "encoding=\"UTF-8\"");
    }

    /// <summary>XML → GTA binary via the exporter, then verified.</summary>
    public static byte[] Compile(string xml, string kind, List<ExportTexture> textures, string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "landenor_forge_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            byte[] bytes = GtaExporter.Compile(xml, kind, textures, dir);
            // Verification runs on the compiled bytes before they are returned, so a failure
            // throws instead of yielding output.
            GtaExporter.Verify(bytes, kind, name);
            return bytes;
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>A model's drawable XML, textures resolved from <paramref name="textureFolders"/>.</summary>
    public static XmlDocument ModelXml(GtaModel model,
        IEnumerable<string> textureFolders, Func<string, RgbaImage?> imageLoader,
        out List<ExportTexture> textures)
    {
        var bank = new TextureBank { ImageLoader = imageLoader };
        if (textureFolders is not null) bank.SearchFolders.AddRange(textureFolders);
        string xml = CwXml.Drawable(model, bank, true, out textures);
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    /// <summary>A finished .ydr's bones, for companion mods that target an asset they did not author.</summary>
    public static List<ForgeBone> YdrBones(byte[] data)
    {
        var ydr = new YdrFile();
        ydr.Load(data);
        return Bones(ydr.Drawable?.Skeleton);
    }

    /// <summary>
    /// A .yft's bones plus its high-detail model and first-LOD fragment counts.
    /// </summary>
    public static (List<ForgeBone> Bones, int HighModels, int Lod1Children) YftInfo(byte[] data)
    {
        var yft = new YftFile();
        yft.Load(data);
        var drawable = yft.Fragment?.Drawable;
        var bones = Bones(drawable?.Skeleton);
        int high = drawable?.DrawableModels?.High?.Length ?? 0;
        // Zero whenever any level of the fragment's physics LOD chain is missing.
        int lod1 = yft.Fragment?.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items?.Length ?? 0;
        return (bones, high, lod1);
    }

    /// <summary>The bounding box's longest axis: 0 = x, 1 = y, 2 = z.</summary>
    public static int LongAxis(Vector3 size) =>
        size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;

    /// <summary>
    /// Any axis other than 0 or 1 reads z.
    /// </summary>
    public static float Get(Vector3 v, int a) => a == 0 ? v.X : a == 1 ? v.Y : v.Z;
}
