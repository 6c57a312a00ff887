using System.Text.Json.Serialization;

namespace WelreTo.Core.Scenes;

public sealed partial class Scene
{
    /// <summary>The file the scene was last saved to or loaded from (<see cref="SceneIO"/>),
    /// null for a new scene.</summary>
    [JsonIgnore] public string? Path;

    /// <summary>A copy of <paramref name="src"/> added to the scene under a new id and name:
    /// an instance sharing its mesh and modifiers (<see cref="AddInstance"/>) or, when
    /// <paramref name="instance"/> is false, a copy with its own mesh, modifiers and settings
    /// that no longer belongs to any instance group. Its children come along the same way, each
    /// under the copy of its parent.</summary>
    public SceneObject CloneObject(SceneObject src, bool instance)
    {
        var kids = Children(src).ToList();
        SceneObject o;
        if (instance) o = AddInstance(src);
        else
        {
            o = src.Clone();
            o.Id = NextObjectId++;
            o.Name = UniqueName(BaseName(src.Name));
            o.InstanceKey = null;
            o.ModEdit = null;
            o.Touch();
            Objects.Add(o);
        }
        foreach (var k in kids) CloneObject(k, instance).ParentId = o.Id;
        return o;
    }
}
