using System.Security;
using System.Globalization;
using System.Numerics;
using NodeRunner.Data;
using NodeRunner.Data.Maps;
using AssetType = NodeRunner.Data.Maps.ArchetypeAssetType;

namespace NodeRunner.Editor;

/// <summary>
/// What a copied prop is distributed with: its name and its .ytyp.
/// </summary>
public static class PropCopy
{
    /// <summary>
    /// Whether a name is valid: a name, and nothing a path could be made of.
    /// </summary>
    /// <returns>Whether the name is valid.</returns>
    /// <param name="name">The name typed.</param>
    public static bool IsValidName(string name) => InteriorCreation.IsValidName(name);
    /// <summary>
    /// The first free variant of a name.
    /// </summary>
    /// <returns>A name the project does not use yet.</returns>
    /// <param name="source">The prop's name.</param>
    /// <param name="isFree">Whether the project can still take a name.</param>
    public static string SuggestName(string source, Func<string, bool> isFree)
        => InteriorCreation.SuggestName(source, isFree, "_copy");
    /// <summary>
    /// The name a copy will be distributed under: the one given, or its hash as "hash_XXXXXXXX".
    /// </summary>
    /// <returns>The name the copy is known by, empty without a hash.</returns>
    /// <param name="hash">The copy's name hash.</param>
    /// <param name="name">The name the copy should carry; null for none.</param>
    public static string TypeName(uint hash, string name)
        => hash != 0 ? name ?? $"hash_{hash:X8}" : "";
    /// <summary>
    /// A copy's .ytyp.xml: the prop's archetype again, under its own name.
    /// </summary>
    /// <returns>The archetype document.</returns>
    /// <param name="name">The copy's name.</param>
    /// <param name="fragment">Whether the prop is one.</param>
    /// <param name="textureDictionary">Its .ytd's name, empty for none.</param>
    /// <param name="physicsDictionary">Its .ybn's name, empty for none.</param>
    /// <param name="flags">Its flags.</param>
    /// <param name="lodDistance">Its LOD distance.</param>
    /// <param name="boxMin">Its box's near corner.</param>
    /// <param name="boxMax">Its box's far corner.</param>
    public static string TypesXml(string name, bool fragment, string textureDictionary, string physicsDictionary,
        uint flags, float lodDistance, Vector3 boxMin, Vector3 boxMax)
    {
        // Up to five decimals, trailing zeros dropped, invariant culture: 2.5f becomes "2.5", 3f
        // becomes "3".
        string F(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
        string V(string tag, Vector3 v) => $"<{tag} x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\" />";
        // Names are escaped so they cannot break the document.
        string T(string text) => SecurityElement.Escape(text);
        // The bounding sphere is centred on the box and reaches its corners: min (0,0,0) and max
        // (2,2,2) give centre (1,1,1) and radius about 1.732.
        var centre = (boxMin + boxMax) * 0.5f;
        // The same escaped name is used for the archetype, its asset and the file itself, so the
        // copy loads under the name it was given.
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <CMapTypes>
             <extensions />
             <archetypes>
              <Item type="CBaseArchetypeDef">
               <lodDist value="{F(lodDistance)}" />
               <flags value="{flags.ToString(CultureInfo.InvariantCulture)}" />
               <specialAttribute value="0" />
               {V("bbMin", boxMin)}
               {V("bbMax", boxMax)}
               {V("bsCentre", centre)}
               <bsRadius value="{F(Vector3.Distance(boxMin, boxMax) * 0.5f)}" />
               <hdTextureDist value="{F(Math.Min(lodDistance, 60))}" />
               <name>{T(name)}</name>
               <textureDictionary>{T(textureDictionary)}</textureDictionary>
               <clipDictionary />
               <drawableDictionary />
               <physicsDictionary>{T(physicsDictionary)}</physicsDictionary>
               <assetType>{(fragment ? "ASSET_TYPE_FRAGMENT" : "ASSET_TYPE_DRAWABLE")}</assetType>
               <assetName>{T(name)}</assetName>
               <extensions />
              </Item>
             </archetypes>
             <name>{T(name)}</name>
             <dependencies />
             <compositeEntityTypes />
            </CMapTypes>
            """;
    }
}
