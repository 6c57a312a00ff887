using System.Text.Json.Serialization;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Where a modifier sits in the add menu.</summary>
public enum ModifierCategory { Edit, Deform, Generate, Normals }

/// <summary>One entry of <see cref="Modifier.Catalog"/>: the type name, its menu group and a maker.</summary>
public readonly record struct ModifierType(string Type, ModifierCategory Category, Func<Modifier> Create);

/// <summary>One step of an object's non-destructive stack (<see cref="ModifierStack"/>). Each step
/// takes the mesh from the steps below and hands on its result; saved with the scene by type.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$mod")]
[JsonDerivedType(typeof(EditPolyModifier), "EditPoly")]
[JsonDerivedType(typeof(UnwrapUvwModifier), "UnwrapUvw")]
[JsonDerivedType(typeof(FfdModifier), "Ffd")]
[JsonDerivedType(typeof(ProOptimizerModifier), "ProOptimizer")]
[JsonDerivedType(typeof(CastModifier), "Cast")]
[JsonDerivedType(typeof(CleanUpModifier), "CleanUp")]
[JsonDerivedType(typeof(DisplaceNoiseModifier), "Displace")]
[JsonDerivedType(typeof(SkinModifier), "Skin")]
[JsonDerivedType(typeof(SmoothModifier), "Smooth")]
[JsonDerivedType(typeof(SmoothByAngleModifier), "SmoothByAngle")]
[JsonDerivedType(typeof(WallOpeningModifier), "WallOpening")]
[JsonDerivedType(typeof(MirrorModifier), "Mirror")]
[JsonDerivedType(typeof(SymmetryModifier), "Symmetry")]
[JsonDerivedType(typeof(ArrayModifier), "Array")]
[JsonDerivedType(typeof(SolidifyModifier), "Solidify")]
[JsonDerivedType(typeof(SubdivisionModifier), "Subdivision")]
[JsonDerivedType(typeof(WeldModifier), "Weld")]
[JsonDerivedType(typeof(TriangulateModifier), "Triangulate")]
public abstract class Modifier
{
    /// <summary>The name shown in the stack; unique within one stack (<see cref="ModifierStack.UniqueName"/>).</summary>
    public string Name = "";
    /// <summary>Whether its panel is open in the stack list.</summary>
    public bool Expanded = true;
    /// <summary>Whether the stack runs it for the viewport, while editing below it, and for export.</summary>
    public bool ShowViewport = true, ShowInEditMode = true, ShowRender = true;

    [JsonIgnore] public abstract string TypeName { get; }
    [JsonIgnore] public abstract ModifierCategory Category { get; }

    /// <summary>Works on <paramref name="m"/>, which the stack owns (it may be changed in place), and
    /// returns the result. <paramref name="render"/> asks for the final surface rather than the
    /// viewport's.</summary>
    public abstract PolyMesh Apply(PolyMesh m, bool render);

    /// <summary>True when <see cref="Apply"/> would hand the mesh back unchanged, so the stack skips it.</summary>
    public virtual bool IsNoOp(PolyMesh m, bool render) => false;

    /// <summary>A copy for another object's stack; arrays and lists are copied by the overrides that hold them.</summary>
    public virtual Modifier Clone() => (Modifier)MemberwiseClone();

    /// <summary>Every modifier type the editor can add, in menu order.</summary>
    public static readonly IReadOnlyList<ModifierType> Catalog = new ModifierType[]
    {
        new("Edit Poly", ModifierCategory.Edit, () => new EditPolyModifier()),
        new("Unwrap UVW", ModifierCategory.Edit, () => new UnwrapUvwModifier()),
        new("Clean Up", ModifierCategory.Edit, () => new CleanUpModifier()),
        new("Weld", ModifierCategory.Edit, () => new WeldModifier()),
        new("Cast", ModifierCategory.Deform, () => new CastModifier()),
        new("Displace", ModifierCategory.Deform, () => new DisplaceNoiseModifier()),
        new("FFD", ModifierCategory.Deform, () => new FfdModifier()),
        new("Skin", ModifierCategory.Deform, () => new SkinModifier()),
        new("Smooth", ModifierCategory.Deform, () => new SmoothModifier()),
        new("Array", ModifierCategory.Generate, () => new ArrayModifier()),
        new("Mirror", ModifierCategory.Generate, () => new MirrorModifier()),
        new("Symmetry", ModifierCategory.Generate, () => new SymmetryModifier()),
        new("Solidify", ModifierCategory.Generate, () => new SolidifyModifier()),
        new("Subdivision Surface", ModifierCategory.Generate, () => new SubdivisionModifier()),
        new("Triangulate", ModifierCategory.Generate, () => new TriangulateModifier()),
        new("ProOptimizer", ModifierCategory.Generate, () => new ProOptimizerModifier()),
        new("Wall Opening", ModifierCategory.Generate, () => new WallOpeningModifier()),
        new("Smooth by Angle", ModifierCategory.Normals, () => new SmoothByAngleModifier()),
    };
}

/// <summary>A modifier whose result the user edits by hand in the viewport: the editor hands it
/// the mesh from below, lets the user edit what <see cref="BeginEdit"/> returns, then
/// <see cref="Store"/>s the edited mesh.</summary>
public interface IEditableModifier
{
    /// <summary>The mesh to edit, from the stack's mesh below this modifier.</summary>
    PolyMesh BeginEdit(PolyMesh input) => input;
    /// <summary>Keeps the edited mesh, relative to the input it was made from.</summary>
    void Store(PolyMesh edited, PolyMesh input);
    /// <summary>Why the last apply could not use the stored edit, or null.</summary>
    string? Warning { get; }
}
