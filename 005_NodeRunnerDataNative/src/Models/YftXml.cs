/*
 * Converts a fragment resource into XML text. Export reads fixed offsets from the fragment header,
 * follows each nonzero pointer through Resolve or ResolveArray, and hands each block to a writer.
 * WriteFragDrawable handles the main drawable, the variants and each child's drawables, while
 * WritePhysicsLod handles up to three physics levels and calls WriteArchetype,
 * WriteArticulatedBody and WriteGroup; WriteGlassWindow handles the glass windows. One XmlText is
 * written top to bottom, so every writer must close exactly what it opens, in nesting order. One
 * DrawableXml.Output is shared down the whole tree, and its Files are returned with the XML.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Models;

/// <summary>
/// Transcription en XML d'un fragment.
/// </summary>
public static class YftXml
{
    // Les tailles sont contrôlées à chaque lecture.
    private const int FragDrawableLength = 336;

    /// <summary>
    /// Besides giving block sizes to Resolve, these constants also serve as plain offsets.
    /// PhysicsGroupLength (48) is the main drawable pointer offset in Export and the bone transform
    /// stride, GroupLength (176) is read as UnknownB0 and as the drawable matrix offset, and
    /// ArchetypeLength (224) locates the glass window pointers, so changing one value moves those
    /// reads too.
    /// </summary>
    private const int PhysicsGroupLength = 48;

    private const int PhysicsLodLength = 304;

    private const int ArchetypeLength = 224;

    private const int ChildLength = 256;

    private const int GroupLength = 176;

    private const int GlassWindowLength = 112;

    /// <summary>
    /// Walks the fragment header in a fixed order: name and bounding sphere, a run of scalar
    /// fields, the main drawable, the variant array, bone transforms, physics LODs, glass windows
    /// and lights. The element order of the XML follows this code order.
    /// </summary>
    public static FileSystem.XmlConversion Export(string fileName, ReadOnlySpan<byte> data, FileSystem.ResourceHeader header, ShaderNameCatalog names)
    {
        YdrXml.RequireOriginal(header);
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        // A nonzero 16-bit value at 0x68 marks cloth, which is refused with InvalidDataException
        // before any XML is built.
        if (res.UInt16(0x68) > 0)
        {
            throw new InvalidDataException("Objet en tissu (rideau, drapeau...) : pas encore exportable en XML.");
        }

        // This single Output is passed into every drawable writer below, so its Files collect what
        // all drawables produce and are returned alongside the XML text.
        var output = new DrawableXml.Output(names, YtdXml.XmlBaseName(fileName));
        var xml = new XmlText();
        xml.Open("Fragment", null);
        ulong namePointer = res.UInt64(0x58);
        // A zero pointer yields null instead of a read at offset zero; the same pattern repeats
        // for every optional name below.
        xml.Text("Name", namePointer == 0 ? null : res.Text(namePointer, "nom du fragment"));
        xml.Vector("BoundingSphereCenter", DrawableXml.Vec3(res, 0x20));
        xml.Value("BoundingSphereRadius", DrawableXml.Float(res, 0x2C));
        xml.Value("UnknownB0", (int)res.UInt32(GroupLength));
        xml.Value("UnknownB8", (int)res.UInt32(0xB8));
        xml.Value("UnknownBC", (int)res.UInt32(0xBC));
        xml.Value("UnknownC0", (int)res.UInt32(0xC0));
        xml.Value("UnknownC4", (int)res.UInt32(0xC4));
        xml.Value("UnknownCC", DrawableXml.Float(res, 0xCC));
        xml.Value("GravityFactor", DrawableXml.Float(res, 0xD0));
        xml.Value("BuoyancyFactor", DrawableXml.Float(res, 0xD4));

        // The main drawable pointer sits at 0x30; when it is zero, no Drawable element is written
        // at all.
        ulong physicsGroupPointer = res.UInt64(PhysicsGroupLength);
        if (physicsGroupPointer != 0)
        {
            int d = Resolve(res, physicsGroupPointer, FragDrawableLength, "modèle");
            WriteFragDrawable(xml, res, d, "Drawable", output, false);
        }

        int entries = (int)res.UInt32(0x48);
        if (entries > 0)
        {
            ulong drawablesPointer = res.UInt64(0x38);
            if (drawablesPointer != 0)
            {
                // Variants are an array of 8-byte pointers with an optional parallel array of name
                // pointers. names2 is -1 when that array is absent, and every variant then falls
                // back to the name stored inside its own drawable.
                int drawables = res.ResolveArray(drawablesPointer, entries, 8, "variantes");
                int names2;
                ulong namesPointer = res.UInt64(0x40);
                names2 = namesPointer != 0 ? res.ResolveArray(namesPointer, entries, 8, "noms des variantes") : -1;
                xml.Open("DrawableArray", null);
                for (int i = 0; i < entries; i++)
                {
                    // Null variant slots are dropped without an Item, so XML positions do not keep
                    // the array indices; glass windows, groups and children instead write an empty
                    // Item to hold the place.
                    if (res.UInt64(drawables + i * 8) == 0)
                    {
                        continue;
                    }

                    string entryName = names2 < 0 || res.UInt64(names2 + i * 8) == 0 ? null : res.Text(res.UInt64(names2 + i * 8), "nom de variante");
                    int d = Resolve(res, res.UInt64(drawables + i * 8), FragDrawableLength, "variante");
                    WriteFragDrawable(xml, res, d, "Item", output, false, entryName);
                }

                xml.Close("DrawableArray");
            }
        }

        ulong boneTransformsPointer = res.UInt64(0xA8);
        if (boneTransformsPointer != 0)
        {
            int bt = Resolve(res, boneTransformsPointer, 32, "positions des os");
            WriteBoneTransforms(xml, res, bt);
        }

        ulong physicsPointer = res.UInt64(0xF0);
        if (physicsPointer != 0)
        {
            int physics = Resolve(res, physicsPointer, PhysicsGroupLength, "physique");
            xml.Open("Physics", null);
            // Up to three LOD pointers sit at physics+16, +24 and +32. An empty slot is skipped,
            // but the element name keeps the slot number, so a fragment with only the second slot
            // set yields a single LOD2 element.
            for (int lod = 0; lod < 3; lod++)
            {
                ulong lodPointer = res.UInt64(physics + 16 + lod * 8);
                if (lodPointer == 0)
                {
                    continue;
                }

                xml.Open($"LOD{lod + 1}", null);
                WritePhysicsLod(xml, res, Resolve(res, lodPointer, PhysicsLodLength, "physique"), output);
                xml.Close($"LOD{lod + 1}");
            }

            xml.Close("Physics");
        }

        // The byte at 0xD9 counts the glass window pointers found at 0xE0.
        int groups = res.Byte(0xD9);
        if (groups > 0)
        {
            ulong childrenPointer = res.UInt64(ArchetypeLength);
            if (childrenPointer != 0)
            {
                int children2 = res.ResolveArray(childrenPointer, groups, 8, "vitres");
                xml.Open("GlassWindows", null);
                for (int i = 0; i < groups; i++)
                {
                    if (res.UInt64(children2 + i * 8) != 0)
                    {
                        xml.Open("Item", null);
                        WriteGlassWindow(xml, res, Resolve(res, res.UInt64(children2 + i * 8), GlassWindowLength, "vitre"));
                        xml.Close("Item");
                    }
                    else
                    {
                        xml.Empty("Item", null);
                    }
                }

                xml.Close("GlassWindows");
            }
        }

        // Lights is always written. It is an empty element when the count at 0x118 is zero or the
        // array pointer at 0x110 is null; otherwise it holds one 168-byte record per light.
        int lightCount = res.UInt16(0x118);
        if (lightCount > 0)
        {
            ulong lightsPointer = res.UInt64(0x110);
            if (lightsPointer != 0)
            {
                int lights = res.ResolveArray(lightsPointer, lightCount, 168, "lumières");
                DrawableXml.WriteLights(xml, res, lights, lightCount);
            }
            else
            {
                xml.Empty("Lights", null);
            }
        }
        else
        {
            xml.Empty("Lights", null);
        }

        xml.Close("Fragment");
        return new FileSystem.XmlConversion(
            fileName + ".xml",
            xml.ToString(),
            output.Files);
    }

    /// <summary>
    /// Shorthand for a single record of the given length.
    /// </summary>
    private static int Resolve(ResourceData res, ulong pointer, int length, string what) => res.ResolveArray(pointer, 1, length, what);

    /// <summary>
    /// Un drawable complet ; <c>child</c> désigne le modèle d'un morceau,
    /// écrit sans sa collision.
    /// </summary>
    private static void WriteFragDrawable(XmlText xml, ResourceData res, int d, string element, DrawableXml.Output output, bool child, string name = null)
    {
        // When name is given, it replaces the name read at d+304; the variant loop uses this for
        // names taken from the parallel array.
        xml.Open(element, null);
        ulong namePointer = res.UInt64(d + PhysicsLodLength);
        xml.Text("Name", name ?? (namePointer == 0 ? null : res.Text(namePointer, "nom du modèle")));
        xml.RawArray("Matrix", Matrix43(res, d + GroupLength), 3);

        // Les matrices du drawable, et l'identifiant de chacune.
        int boneCount = res.UInt16(d + 0x102);
        // Only the smaller of the capacity at 0x102 and the count at 0x110 is written, while the
        // capacity goes into the attribute. For example, capacity 8 with count 5 writes five Items
        // under capacity="8".
        int written = Math.Min(boneCount, res.UInt16(d + 0x110));
        if (boneCount > 0)
        {
            ulong matricesPointer = res.UInt64(d + 0x108);
            if (matricesPointer != 0)
            {
                int matrices = res.ResolveArray(matricesPointer, boneCount, 64, "matrices");
                int count = res.UInt16(d + 0x100);
                int map;
                ulong mapPointer = res.UInt64(d + 0xF8);
                // The id map at 0xF8 may be shorter than the matrices or absent; any matrix beyond
                // it gets id 0.
                map = count == 0 || mapPointer == 0 ? -1 : res.ResolveArray(mapPointer, count, 8, "matrices");
                xml.Open("Matrices", $"capacity=\"{boneCount}\"");
                for (int i = 0; i < written; i++)
                {
                    ulong id = map < 0 || i >= count ? 0 : res.UInt64(map + i * 8);
                    xml.Open("Item", $"id=\"{id}\"");
                    xml.Rows(Matrix43(res, matrices + i * 64), 3);
                    xml.Close("Item");
                }

                xml.Close("Matrices");
            }
        }

        // The child flag is handed on inverted as WriteDrawable's last argument.
        DrawableXml.WriteDrawable(xml, res, d, output, false, !child);
        if (!child)
        {
            ulong boundsPointer = res.UInt64(d + 0xF0);
            if (boundsPointer != 0)
            {
                YbnXml.WriteBound(xml, res, Resolve(res, boundsPointer, GlassWindowLength, "collision"), "Bounds", null, true);
            }
        }

        xml.Close(element);
    }

    /// <summary>Une matrice 4×3, en 12 valeurs.</summary>
    private static string[] Matrix43(ResourceData res, int at)
    {
        var values = new string[12];
        for (int column = 0; column < 4; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                // Each of the four columns occupies 16 bytes and only its first three floats are
                // read, so the fourth float of each column is skipped. Values are stored column by
                // column; for example, column 2, row 1 reads at+36 into index 7.
                values[column * 3 + row] = XmlText.Number(DrawableXml.Float(res, at + column * 16 + row * 4));
            }
        }

        return values;
    }

    private static string[] Floats(ResourceData res, int at, int count)
    {
        var values = new string[count];
        for (int i = 0; i < count; i++)
        {
            values[i] = XmlText.Number(DrawableXml.Float(res, at + i * 4));
        }

        return values;
    }

    private static void WriteBoneTransforms(XmlText xml, ResourceData res, int bt)
    {
        // The count is one byte at bt+16, and the unk attribute comes from the 16-bit value at
        // bt+18; the attribute is written even when there are no items.
        int count = res.Byte(bt + 16);
        string unk = $"unk=\"{res.UInt16(bt + 18)}\"";
        if (count == 0)
        {
            xml.Empty("BoneTransforms", unk);
            return;
        }

        xml.Open("BoneTransforms", unk);
        for (int i = 0; i < count; i++)
        {
            xml.Open("Item", null);
            // Each item holds 12 consecutive floats, with items 48 bytes apart starting at bt+32.
            xml.Rows(Floats(res, bt + 32 + i * PhysicsGroupLength, 12), 4);
            xml.Close("Item");
        }

        xml.Close("BoneTransforms");
    }

    private static void WritePhysicsLod(XmlText xml, ResourceData res, int l, DrawableXml.Output output)
    {
        xml.Value("Unknown14", DrawableXml.Float(res, l + 20));
        xml.Value("Unknown18", DrawableXml.Float(res, l + 24));
        xml.Value("Unknown1C", DrawableXml.Float(res, l + 28));
        xml.Vector("PositionOffset", DrawableXml.Vec3(res, l + PhysicsGroupLength));
        xml.Vector("Unknown40", DrawableXml.Vec3(res, l + 64));
        xml.Vector("Unknown50", DrawableXml.Vec3(res, l + 80));
        // Six damping vectors follow at 16-byte steps from l+96, ending before l+192; reordering
        // this array relabels the values.
        string[] names = { "DampingLinearC", "DampingLinearV", "DampingLinearV2", "DampingAngularC", "DampingAngularV", "DampingAngularV2" };
        for (int i = 0; i < names.Length; i++)
        {
            xml.Vector(names[i], DrawableXml.Vec3(res, l + 96 + i * 16));
        }

        // Two optional archetypes at l+216 and l+224 are written as Archetype and then Archetype2.
        ulong archetypePointer = res.UInt64(l + 216);
        if (archetypePointer != 0)
        {
            WriteArchetype(xml, res, Resolve(res, archetypePointer, ArchetypeLength, "archétype"), "Archetype");
        }

        ulong archetype2Pointer = res.UInt64(l + ArchetypeLength);
        if (archetype2Pointer != 0)
        {
            WriteArchetype(xml, res, Resolve(res, archetype2Pointer, ArchetypeLength, "archétype"), "Archetype2");
        }

        ulong bodyPointer = res.UInt64(l + 32);
        if (bodyPointer != 0)
        {
            WriteArticulatedBody(xml, res, Resolve(res, bodyPointer, GroupLength, "articulations"));
        }

        ulong transformsPointer = res.UInt64(l + ChildLength);
        if (transformsPointer != 0)
        {
            // The count is a 32-bit value at t+16; each transform is 16 floats, with transforms 64
            // bytes apart starting at t+32.
            int t = Resolve(res, transformsPointer, 32, "positions des morceaux");
            int count = (int)res.UInt32(t + 16);
            xml.Open("Transforms", null);
            for (int i = 0; i < count; i++)
            {
                xml.Open("Item", null);
                xml.Rows(Floats(res, t + 32 + i * 64, 16), 4);
                xml.Close("Item");
            }

            xml.Close("Transforms");
        }

        // The group count is the byte at l+282 and the pointer array is at l+200. A null entry
        // becomes an empty Item, so later groups keep their index.
        int groups = res.Byte(l + 282);
        if (groups > 0)
        {
            ulong groupsPointer = res.UInt64(l + 200);
            if (groupsPointer != 0)
            {
                int groups2 = res.ResolveArray(groupsPointer, groups, 8, "groupes");
                xml.Open("Groups", null);
                for (int i = 0; i < groups; i++)
                {
                    if (res.UInt64(groups2 + i * 8) != 0)
                    {
                        xml.Open("Item", null);
                        WriteGroup(xml, res, Resolve(res, res.UInt64(groups2 + i * 8), GroupLength, "groupe"));
                        xml.Close("Item");
                    }
                    else
                    {
                        xml.Empty("Item", null);
                    }
                }

                xml.Close("Groups");
            }
        }

        int children = res.Byte(l + 285);
        if (children > 0)
        {
            ulong childrenPointer = res.UInt64(l + 208);
            if (childrenPointer != 0)
            {
                // Child pointers at l+208 come with three optional parallel arrays: one float per
                // child from l+40, and one 16-byte vector per child from l+240 and from l+248. An
                // absent array sets its offset to -1, and the loop then writes 0 or a default
                // vector instead of reading.
                int children2 = res.ResolveArray(childrenPointer, children, 8, "morceaux");
                int floats;
                ulong floatPointer = res.UInt64(l + 40);
                floats = floatPointer != 0 ? res.ResolveArray(floatPointer, children, 4, "morceaux") : -1;
                int inertia;
                ulong inertiaPointer = res.UInt64(l + 240);
                inertia = inertiaPointer != 0 ? res.ResolveArray(inertiaPointer, children, 16, "morceaux") : -1;
                int massWhenDamaged;
                ulong massWhenDamagedPointer = res.UInt64(l + 248);
                massWhenDamaged = massWhenDamagedPointer != 0 ? res.ResolveArray(massWhenDamagedPointer, children, 16, "morceaux") : -1;
                xml.Open("Children", null);
                for (int i = 0; i < children; i++)
                {
                    if (res.UInt64(children2 + i * 8) == 0)
                    {
                        xml.Empty("Item", null);
                        continue;
                    }

                    int child = Resolve(res, res.UInt64(children2 + i * 8), ChildLength, "morceau");
                    xml.Open("Item", null);
                    xml.Value("GroupIndex", (int)res.UInt16(child + 16));
                    xml.Value("BoneTag", (int)res.UInt16(child + 18));
                    xml.Value("PristineMass", DrawableXml.Float(res, child + 8));
                    xml.Value("DamagedMass", DrawableXml.Float(res, child + 12));
                    xml.Value("UnkFloat", floats < 0 ? 0f : DrawableXml.Float(res, floats + i * 4));
                    xml.Empty("UnkVec", DrawableXml.Vector4Attributes(massWhenDamaged < 0 ? default : DrawableXml.Vec4(res, massWhenDamaged + i * 16)));
                    xml.Empty("InertiaTensor", DrawableXml.Vector4Attributes(inertia < 0 ? default : DrawableXml.Vec4(res, inertia + i * 16)));
                    // Only the presence of the pointer at child+176 is recorded, as an empty
                    // EventSet; its contents are not written.
                    if (res.UInt64(child + GroupLength) != 0)
                    {
                        xml.Empty("EventSet", null);
                    }

                    // Both child drawables are written with child set, so neither gets the
                    // drawable-level collision.
                    ulong drawablePointer = res.UInt64(child + 160);
                    if (drawablePointer != 0)
                    {
                        WriteFragDrawable(xml, res, Resolve(res, drawablePointer, FragDrawableLength, "modèle du morceau"), "Drawable", output, true);
                    }

                    ulong drawable2Pointer = res.UInt64(child + 168);
                    if (drawable2Pointer != 0)
                    {
                        WriteFragDrawable(xml, res, Resolve(res, drawable2Pointer, FragDrawableLength, "modèle du morceau"), "Drawable2", output, true);
                    }

                    xml.Close("Item");
                }

                xml.Close("Children");
            }
        }

        // The count bytes at l+280 and l+281 pair with the pointers at l+264 and l+272.
        WriteBytes(xml, res, "UnknownData1", res.UInt64(l + 264), res.Byte(l + 280));
        WriteBytes(xml, res, "UnknownData2", res.UInt64(l + 272), res.Byte(l + 281));
    }

    /// <summary>
    /// Octets inconnus, écrits seulement si leur pointeur n'est pas nul.
    /// </summary>
    private static void WriteBytes(XmlText xml, ResourceData res, string name, ulong pointer, int count)
    {
        if (pointer == 0)
        {
            return;
        }

        // A nonzero pointer with a zero count still writes the element, with no values and without
        // resolving the pointer.
        var values = new string[count];
        if (count > 0)
        {
            int values2 = res.ResolveArray(pointer, count, 1, name);
            for (int i = 0; i < count; i++)
            {
                values[i] = res.Byte(values2 + i).ToString(CultureInfo.InvariantCulture);
            }
        }

        xml.RawArray(name, values, 10);
    }

    private static void WriteArchetype(XmlText xml, ResourceData res, int a, string element)
    {
        xml.Open(element, null);
        ulong namePointer = res.UInt64(a + 0x18);
        xml.Text("Name", namePointer == 0 ? null : res.Text(namePointer, "nom de l'archétype"));
        xml.Value("Mass", DrawableXml.Float(res, a + 0x40));
        xml.Value("MassInv", DrawableXml.Float(res, a + 0x44));
        xml.Value("Unknown48", DrawableXml.Float(res, a + 0x48));
        xml.Value("Unknown4C", DrawableXml.Float(res, a + 0x4C));
        xml.Value("Unknown50", DrawableXml.Float(res, a + 0x50));
        xml.Value("Unknown54", DrawableXml.Float(res, a + 0x54));
        xml.Vector("InertiaTensor", DrawableXml.Vec3(res, a + 0x60));
        xml.Vector("InertiaTensorInv", DrawableXml.Vec3(res, a + 0x70));
        ulong boundsPointer = res.UInt64(a + 0x20);
        if (boundsPointer != 0)
        {
            YbnXml.WriteBound(xml, res, Resolve(res, boundsPointer, GlassWindowLength, "collision"), "Bounds", null, true);
        }

        xml.Close(element);
    }

    private static void WriteArticulatedBody(XmlText xml, ResourceData res, int b)
    {
        xml.Open("ArticulatedBody", null);
        // ItemIndices are 22 32-bit values from b+16, and ItemFlags are 22 bytes from b+138, just
        // after the two count bytes at b+136 and b+137.
        var indices = new string[22];
        var flags = new string[22];
        for (int i = 0; i < 22; i++)
        {
            indices[i] = res.UInt32(b + 16 + i * 4).ToString(CultureInfo.InvariantCulture);
            flags[i] = res.Byte(b + 138 + i).ToString(CultureInfo.InvariantCulture);
        }

        xml.RawArray("ItemIndices", indices, 22);
        xml.RawArray("ItemFlags", flags, 22);
        int count = res.Byte(b + 136);
        ulong unknownPointer = res.UInt64(b + 128);
        if (unknownPointer != 0)
        {
            // When count is zero, nothing is resolved; the -1 offset is never read because the
            // loop does not run, and an empty UnknownVectors is written.
            int vectors = count == 0 ? -1 : res.ResolveArray(unknownPointer, count, 16, "articulations");
            var strings = new string[count];
            for (int i = 0; i < count; i++)
            {
                Vector4 v = DrawableXml.Vec4(res, vectors + i * 16);
                strings[i] = $"{XmlText.Number(v.X)}, {XmlText.Number(v.Y)}, {XmlText.Number(v.Z)}, {XmlText.Number(v.W)}";
            }

            // A single vector is written as plain text, several as lines, and none as an empty
            // element.
            if (strings.Length == 1)
            {
                xml.Text("UnknownVectors", strings[0]);
            }
            else if (strings.Length == 0)
            {
                xml.Empty("UnknownVectors", null);
            }
            else
            {
                xml.Lines("UnknownVectors", null, strings);
            }
        }

        int joints = res.Byte(b + 137);
        ulong jointsPointer = res.UInt64(b + 120);
        if (jointsPointer != 0)
        {
            // This uses the same zero-count guard as the vectors; with zero joints, an empty
            // Joints pair is still written when the pointer is set.
            int jointsArray = joints == 0 ? -1 : res.ResolveArray(jointsPointer, joints, 8, "articulations");
            xml.Open("Joints", null);
            for (int i = 0; i < joints; i++)
            {
                if (res.UInt64(jointsArray + i * 8) == 0)
                {
                    xml.Empty("Item", null);
                    continue;
                }

                int joint = Resolve(res, res.UInt64(jointsArray + i * 8), 32, "articulation");
                byte type = res.Byte(joint + 21);
                // The type byte at joint+21 maps 0 to DOF1 and 1 to DOF3; any other value is
                // written as its number.
                string typeText = type switch
                {
                    0 => "DOF1",
                    1 => "DOF3",
                    _ => type.ToString(CultureInfo.InvariantCulture),
                };
                xml.Open("Item", "type=\"" + typeText + "\"");
                xml.Value("FragIndex1", (int)res.Byte(joint + 22));
                xml.Value("FragIndex2", (int)res.Byte(joint + 23));
                xml.Value("Unknown10", DrawableXml.Float(res, joint + 16));
                // Only types 0 and 1 carry nine vectors, each named after its offset: k=0 gives
                // Unknown20 read at joint+32, and k=8 gives UnknownA0 read at joint+160.
                for (int k = 0; k < (type <= 1 ? 9 : 0); k++)
                {
                    xml.Empty($"Unknown{0x20 + k * 16:X2}", DrawableXml.Vector4Attributes(DrawableXml.Vec4(res, joint + 32 + k * 16)));
                }

                xml.Close("Item");
            }

            xml.Close("Joints");
        }

        xml.Close("ArticulatedBody");
    }

    private static void WriteGroup(XmlText xml, ResourceData res, int g)
    {
        var name = new System.Text.StringBuilder();
        // The name is up to 40 bytes at g+0x80, cut at the first zero byte. Each byte becomes one
        // char, so a byte above 127 maps to the code point with the same number.
        for (int i = 0; i < 0x28; i++)
        {
            byte value = res.Byte(g + 0x80 + i);
            if (value == 0)
            {
                break;
            }

            name.Append((char)value);
        }

        xml.Text("Name", name.ToString());
        xml.Value("ParentIndex", (int)res.Byte(g + 0x4D));
        xml.Value("GlassWindowIndex", (int)res.Byte(g + 0x52));
        xml.Value("GlassFlags", (int)res.Byte(g + 0x53));
        // The 14 floats run from g+0x10 through g+0x44 in the order of this array, so reordering
        // the names relabels the values.
        string[] names = { "Strength", "ForceTransmissionScaleUp", "ForceTransmissionScaleDown", "JointStiffness", "MinSoftAngle1", "MaxSoftAngle1", "MaxSoftAngle2", "MaxSoftAngle3", "RotationSpeed", "RotationStrength", "RestoringStrength", "RestoringMaxTorque", "LatchStrength", "Mass" };
        for (int i = 0; i < names.Length; i++)
        {
            xml.Value(names[i], DrawableXml.Float(res, g + 0x10 + i * 4));
        }

        xml.Value("MinDamageForce", DrawableXml.Float(res, g + 0x54));
        xml.Value("DamageHealth", DrawableXml.Float(res, g + 0x58));
        // Eight floats from 0x5C through 0x78 are each named by their offset, for example
        // UnkFloat5C and UnkFloat78.
        for (int o = 0x5C; o <= 0x78; o += 4)
        {
            xml.Value($"UnkFloat{o:X2}", DrawableXml.Float(res, g + o));
        }

        xml.Value("UnkFloatA8", DrawableXml.Float(res, g + 0xA8));
    }

    private static void WriteGlassWindow(XmlText xml, ResourceData res, int w)
    {
        xml.Value("Flags", (int)res.UInt16(w + 0x56));
        xml.Open("Projection", null);
        var values = new string[9];
        // There are three rows of three floats, with rows 16 bytes apart, so the fourth float of
        // each row is skipped.
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                values[row * 3 + col] = XmlText.Number(DrawableXml.Float(res, w + row * 16 + col * 4));
            }
        }

        xml.Rows(values, 3);
        xml.Close("Projection");
        xml.Value("UnkFloat13", DrawableXml.Float(res, w + PhysicsGroupLength));
        xml.Value("UnkFloat14", DrawableXml.Float(res, w + 0x34));
        xml.Value("UnkFloat15", DrawableXml.Float(res, w + 0x38));
        xml.Value("UnkFloat16", DrawableXml.Float(res, w + 0x3C));
        xml.Value("Thickness", DrawableXml.Float(res, w + 0x50));
        xml.Value("UnkFloat18", DrawableXml.Float(res, w + 0x58));
        xml.Value("UnkFloat19", DrawableXml.Float(res, w + 0x5C));
        xml.Vector("Tangent", DrawableXml.Vec3(res, w + 0x60));
        uint layout = res.UInt32(w + 0x40);
        ulong layoutPointer = res.UInt64(w + 0x48);
        xml.Open("Layout", "type=\"" + DrawableXml.LayoutName(layoutPointer) + "\"");
        // Each set bit i of the 32-bit value at w+0x40 adds an empty element named Semantics[i];
        // only the low 16 bits are tested.
        for (int i = 0; i < 16; i++)
        {
            if ((layout >> i & 1) != 0)
            {
                xml.Empty(DrawableXml.Semantics[i], null);
            }
        }

        xml.Close("Layout");
    }
}
