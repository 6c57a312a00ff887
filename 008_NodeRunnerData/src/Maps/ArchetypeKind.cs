namespace NodeRunner.Data.Maps;

/// <summary>Which section a record came from.</summary>
public enum ArchetypeKind
{
    Base,
    Time,
    Interior,

}
