/*
 * Writes a drawable dictionary resource as XML. It reads the item count at offset 56 and the
 * pointer array at 48. The name-hash array at 32 is used only when its count at 40 covers every
 * item. Each non-null pointer is resolved to a 208-byte drawable, and DrawableXml writes it as one
 * Item. Files gathered by output are returned with the text.
 */
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Models;

public static class YddXml
{
    public static XmlConversion Export(string fileName, ReadOnlySpan<byte> data, ResourceHeader header,
        ShaderNameCatalog names, Func<uint, string?>? modelNames = null)
    {
        YdrXml.RequireOriginal(header);
        var resource = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        var baseName = YtdXml.XmlBaseName(fileName);
        var output = new DrawableXml.Output(names, baseName);
        var xml = new XmlText();
        xml.Open("DrawableDictionary");
        int count = resource.UInt16(56);
        if (count > 0 && resource.UInt64(48) != 0)
        {
            int pointers = resource.ResolveArray(resource.UInt64(48), count, 8, "liste des modèles");
            // When this is -1 (no usable hash array), every item gets a null name.
            int hashes = resource.UInt16(40) >= count && resource.UInt64(32) != 0
                ? resource.ResolveArray(resource.UInt64(32), count, 4, "noms des modèles")
                : -1;
            for (int item = 0; item < count; item++)
            {
                // A null slot writes no Item at all.
                if (resource.UInt64(pointers + item * 8) == 0) continue;
                var drawable = resource.ResolveArray(resource.UInt64(pointers + item * 8), 1, 208, "modèle");
                xml.Open("Item");
                var nameHash = hashes < 0 ? 0u : resource.UInt32(hashes + item * 4);
                // The modelNames callback is tried first, then an eight-digit hex form. Example:
                // hash 0x1F with no callback match gives "hash_0000001F".
                xml.Text("Name", nameHash == 0 ? null : modelNames?.Invoke(nameHash) ?? $"hash_{nameHash:X8}");
                DrawableXml.WriteDrawable(xml, resource, drawable, output, false, true);
                // Each dictionary item also carries its bounds and light attributes.
                DrawableXml.WriteBoundsAndLights(xml, resource, drawable);
                xml.Close("Item");
            }
        }
        xml.Close("DrawableDictionary");
        // Example: "props.ydd" is returned as "props.ydd.xml".
        return new XmlConversion(fileName + ".xml", xml.ToString(), output.Files);
    }
}
