using System;
using System.Collections.Generic;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Addons;

/// <summary>
/// What an add-on sees of the editor: the scene, the selection, and the calls that add
/// commands and panels, make undoable changes and add objects. EditorApp implements it and
/// hands itself to each add-on's <see cref="ISolrotixAddon.Register"/>.
/// </summary>
public interface IAddonHost
{
    Scene Scene { get; }
    /// <summary>The selected objects, the active one first.</summary>
    IReadOnlyList<SceneObject> Selection { get; }
    SceneObject Active { get; }
    void AddCommand(string name, string category, Action run, string description);
    void AddPanel(string title, Action draw);
    /// <summary>Runs a change as one undo step.</summary>
    void Undoable(string name, Action change);
    SceneObject AddObject(string name, PolyMesh mesh, Vector3 position);
    void Status(string message);
    /// <summary>A folder of its own where an add-on keeps its files.</summary>
    string DataFolder(string addonName);
}

/// <summary>
/// A .NET add-on: a public class with a parameterless constructor in a .dll of the add-on
/// folder. The editor creates it, lists it by its name and registers it with the host.
/// </summary>
public interface ISolrotixAddon
{
    string Name { get; }
    string Version { get; }
    string Author { get; }
    string Description { get; }
    void Register(IAddonHost host);
    void Unregister();
}
