namespace NodeRunner.Data.Native.Models;

/// <summary>
/// The component type codes of a <see cref="VertexLayout"/>, four bits per attribute.
/// <see cref="VertexLayout.Size"/> and <see cref="VertexLayout.Values"/> give their width.
/// </summary>
internal enum VertexFormat
{
    Half2 = 1,
    Float = 2,
    Half4 = 3,
    Float2 = 5,
    Float3 = 6,
    Float4 = 7,
    UByte4 = 8,
    Unorm4 = 9,
    Dec4 = 10,
}
