namespace NodeRunner.Data.Maps;

/// <summary>The kind of streamed file an archetype references.</summary>
public enum ArchetypeAssetType

{
    Uninitialized,
    Fragment,
    Drawable,
    DrawableDictionary,
    Assetless

}
