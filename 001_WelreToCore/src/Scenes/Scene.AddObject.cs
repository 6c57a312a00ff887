namespace WelreTo.Core.Scenes;

public sealed partial class Scene
{
    /// <summary>Adds an object made outside the scene, giving it a free id and a unique name;
    /// an object already in the scene is left as it is.</summary>
    public SceneObject Add(SceneObject o)
    {
        if (Objects.Contains(o)) return o;
        if (o.Id <= 0 || Find(o.Id) != null) o.Id = NextObjectId++;
        else NextObjectId = Math.Max(NextObjectId, o.Id + 1);
        o.Name = UniqueName(string.IsNullOrEmpty(o.Name) ? "Object" : o.Name);
        Objects.Add(o);
        return o;
    }
}
