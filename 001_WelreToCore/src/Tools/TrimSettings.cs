using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Tools;

/// <summary>What a trim run is: it picks how <see cref="TrimSweep"/> orients and winds the section.</summary>
public enum TrimKind { Skirting, Baseboard, Cornice, Rail, Reveal, Bolection, BoldBolection, DoorFrame, DoorCasing, WindowFrame, WindowCasing }

/// <summary>The shape of one end of a trim section (see <see cref="TrimSweep.Profile"/>). The
/// moulding names stand for the shape they are cut with.</summary>
public enum TrimEdge
{
    Square, Chamfer, Round, Cove, Ogee, Step,
    Flat = Square, Bullnose = Round, Ovolo = Round, Inside = Cove, Moulding = Ogee, Bolection = Step,
}

/// <summary>The section and look of a trim swept by <see cref="TrimSweep.Build"/>.</summary>
public sealed class TrimSettings
{
    public TrimKind Kind = TrimKind.Skirting;
    /// <summary>Height of the section, metres.</summary>
    public float Height = 0.1f;
    /// <summary>How far the section stands off the face, metres.</summary>
    public float Depth = 0.02f;
    public TrimEdge Inner = TrimEdge.Square, Outer = TrimEdge.Round;
    /// <summary>Share (0..1) of the room an end's shape takes.</summary>
    public float InnerAmount = 0.5f, OuterAmount = 0.5f;
    public int Steps = 2;
    public float StepDepth = 0.5f;
    /// <summary>Arc segments of round and ogee ends.</summary>
    public int Segments = 3;
    public bool CapEnds = true;
    public bool Flip;
    /// <summary>Longest a mitre joint may reach, metres.</summary>
    public float MiterLimit = 4f;
    public Vector4 Colour = PolyMesh.DefaultColour;
    /// <summary>Fit the section across [0,1] in UV, tiling along the run every <see cref="UvTile"/> metres.</summary>
    public bool UvFit;
    public bool UvRotate;
    public float UvTile = 1f;
    /// <summary>Metres per UV unit when not fitted.</summary>
    public float UvScale = 1f;

    /// <summary>The frame section the door and window tools start from.</summary>
    public static TrimSettings Frame(TrimKind kind) => new()
    {
        Kind = kind, Height = 0.07f, Depth = 0.025f,
        Inner = TrimEdge.Chamfer, InnerAmount = 0.3f, Outer = TrimEdge.Round, OuterAmount = 0.5f,
        Segments = 3, CapEnds = true,
    };
}

/// <summary>The quad strips <see cref="EdgeStrips.Build"/> lays along edges.</summary>
public sealed class StripSettings
{
    /// <summary>Strip width from the edge, metres.</summary>
    public float Width = 0.1f;
    /// <summary>Lift off the faces along their normal, against z-fighting.</summary>
    public float Offset = 0.001f;
    /// <summary>Only the first face at an edge gets a strip.</summary>
    public bool OneSided;
    public bool Flip;
}
