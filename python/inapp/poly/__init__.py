"""`import poly` in the editor's embedded Python (pythonnet): the open scene and the editor, like
Blender's bpy. Each name hands on to EditorApp.PyContext (ScriptGlobals, the helpers the C#
scripting has) or to WelreTo.Core's mesh classes. The editor itself calls _run, _load_addons,
_menu_labels and _menu_run."""
import ast
import contextlib
import importlib.util
import io
import json
import os
import sys
import traceback

import clr

clr.AddReference("Landenor")
clr.AddReference("WelreTo.Core")
from System import Array, Int32, Object  # noqa: E402
from System.Collections.Generic import List  # noqa: E402
from System.Numerics import Vector3  # noqa: E402
from System.Text.Json import JsonSerializer, JsonSerializerOptions  # noqa: E402
from System.Text.Json.Nodes import JsonNode  # noqa: E402
from System.Text.Json.Serialization import JsonNumberHandling  # noqa: E402
from WelreTo.Core.Mesh import MeshOps, PolyMesh, Primitives, UvUnwrap  # noqa: E402,F401
from WelreTo.Core.Scenes import SceneObject  # noqa: E402
from WelreTo.Editor import EditorApp  # noqa: E402

_g = EditorApp.PyContext
_menu = {}  # label -> function, in the order add-ons registered them


def _vec(v):
    """A Vector3 from (x, y, z); None gives the origin."""
    if v is None:
        return Vector3.Zero
    return v if isinstance(v, Vector3) else Vector3(float(v[0]), float(v[1]), float(v[2]))


class _Context:
    """The editor's state: scene, selected objects, active object, 3D cursor."""
    scene = property(lambda self: _g.scene)
    selected = property(lambda self: list(_g.sel))
    active = property(lambda self: _g.active)
    cursor = property(lambda self: _g.cursor, lambda self, v: setattr(_g, "cursor", _vec(v)))


context = _Context()


def create(kind, at=None, name=None):
    """Adds a primitive (box, sphere, cylinder, room, stairs, ...) at (x, y, z)."""
    return _g.Create(kind, _vec(at), name)


def add(name, mesh, at=None):
    """Adds an object made of a PolyMesh."""
    return _g.Add(name, mesh, _vec(at))


def delete(o):
    _g.Delete(o)


def find(name):
    """The object of that name (exact first, then any case), or None."""
    return _g.Find(name)


def find_all(text):
    return list(_g.FindAll(text))


def objects():
    return list(_g.Objects)


def select(*objs):
    """Selects these objects (none: clears the selection)."""
    _g.Select(Array[SceneObject](objs))


def level(name):
    """Sub-object level: object, vertex, edge, border, polygon, element."""
    _g.Level(name)


def sub(o):
    """The sub-object selection of an object."""
    return _g.Sub(o)


def import_file(path, at=None):
    return list(_g.Import(path, None if at is None else _vec(at)))


def open_file(path):
    _g.Open(path)


def save_as(path):
    _g.SaveAs(path)


def material(name):
    return _g.Material(name)


def new_material(name, diffuse=None, shader="normal_spec"):
    return _g.NewMaterial(name, diffuse, shader)


def set_material(o, m, faces=None):
    """Gives faces (default: all) of an object the material."""
    if faces is None:
        _g.SetMaterial(o, m)
        return
    ids = List[Int32]()
    for f in faces:
        ids.Add(f)
    _g.SetMaterial(o, m, ids)


def add_light(kind="point", at=None):
    """Adds a light (point, spot, capsule) at (x, y, z), else at the 3D cursor."""
    return _g.AddLight(kind, None if at is None else _vec(at))


def frame():
    """Frames the selection in the views."""
    _g.Frame()


_json = JsonSerializerOptions()
_json.IncludeFields = True
_json.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals


def call(method, **args):
    """Runs an API method (as script.run's caller would over HTTP) and returns its result as
    Python data."""
    r = _g.Call(method, JsonNode.Parse(json.dumps(args)))
    if r is None or isinstance(r, (str, int, float, bool)):
        return r
    return json.loads(JsonSerializer.Serialize(r, r.GetType(), _json))


def _net(v):
    """A Python int as the Int32 a C# script passes (pythonnet would hand on a PyInt)."""
    return Int32(v) if isinstance(v, int) and not isinstance(v, bool) else v


def invoke(method, *args):
    """Calls any editor method, private ones too."""
    return _g.Invoke(method, Array[Object]([_net(a) for a in args]))


def get(member):
    """Reads any editor field or property."""
    return _g.Get(member)


def set(member, value):
    """Writes any editor field or property."""
    _g.Set(member, _net(value))


def members(text=""):
    """The editor's members whose name holds text, one a line."""
    return _g.Members(text)


def register_menu(label, func):
    """For add-ons: an entry of the Add-ons menu that runs func(); the same label again replaces it."""
    _menu[label] = func


def _capture(run):
    """Runs run() with print() caught: (output, error traceback or None)."""
    out = io.StringIO()
    try:
        with contextlib.redirect_stdout(out):
            run()
        return out.getvalue(), None
    except Exception:
        return out.getvalue(), traceback.format_exc()


def _run(code):
    """One script run: (printed output, the text of a last bare expression or None, error or None)."""
    result = []

    def run():
        ns = {"__name__": "__main__", "poly": sys.modules[__name__]}
        tree = ast.parse(code, "<script>")
        last = tree.body.pop() if tree.body and isinstance(tree.body[-1], ast.Expr) else None
        exec(compile(tree, "<script>", "exec"), ns)
        if last is not None:
            value = eval(compile(ast.Expression(last.value), "<script>", "eval"), ns)
            if value is not None:
                result.append(str(value))

    output, error = _capture(run)
    return output, result[0] if result else None, error


def _load_addons(folder):
    """Loads each add-on (*.py not starting with _) of a folder: [(file, error or None)]."""
    report = []
    if not os.path.isdir(folder):
        return report
    for file in sorted(os.listdir(folder)):
        if not file.endswith(".py") or file.startswith("_"):
            continue
        spec = importlib.util.spec_from_file_location("addon_" + file[:-3], os.path.join(folder, file))
        report.append((file, _capture(lambda: spec.loader.exec_module(importlib.util.module_from_spec(spec)))[1]))
    return report


def _menu_labels():
    return list(_menu)


def _menu_run(index):
    """Runs the add-on menu entry at index: (printed output, error or None)."""
    return _capture(list(_menu.values())[index])
