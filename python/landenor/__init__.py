"""Drive a running Landenor from Python, through the editor's scripting server (127.0.0.1).

    import landenor as pm
    pm.connect()
    box = pm.create("box", name="crate", Width=1)
    pm.unwrap(box); pm.export("C:/FiveM/resources")

Every API method is reachable with call(method, **params); methods() lists them (GET /api).
"""
import json
import os
import urllib.error
import urllib.request

_port = None
_token = None
# The server is on this machine: no proxy in between.
_opener = urllib.request.build_opener(urllib.request.ProxyHandler({}))


class LandenorError(RuntimeError):
    """A call the editor refused or that failed there; the text is the editor's message."""


def info_file():
    """Where the editor writes its port and token: %APPDATA%\\Landenor\\api.json."""
    return os.path.join(os.environ.get("APPDATA") or os.path.expanduser("~/.config"), "Landenor", "api.json")


def connect():
    """Finds the editor: LANDENOR_PORT and LANDENOR_TOKEN, which the editor sets for the scripts
    it starts, else the info file it writes each time its server starts."""
    global _port, _token
    if os.environ.get("LANDENOR_PORT") and os.environ.get("LANDENOR_TOKEN"):
        _port, _token = int(os.environ["LANDENOR_PORT"]), os.environ["LANDENOR_TOKEN"]
        return
    try:
        with open(info_file(), encoding="utf-8") as f:
            info = json.load(f)
    except OSError:
        raise LandenorError("Landenor's scripting server is not running (no " + info_file() + ")") from None
    _port, _token = info["port"], info["token"]


def _send(path, body=None):
    if _port is None:
        connect()
    req = urllib.request.Request("http://127.0.0.1:%d%s" % (_port, path), data=body,
                                 headers={"X-Landenor-Token": _token, "Content-Type": "application/json"})
    try:
        # The editor answers a call at its next frame, or gives up after 120 s.
        with _opener.open(req, timeout=130) as r:
            return json.load(r)
    except urllib.error.HTTPError as e:
        raise LandenorError(json.load(e).get("error") or str(e)) from None


def methods():
    """The server's methods: name, description and params (name, type, description, required)."""
    return _send("/api")["paths"]


def call(method, **params):
    """Runs one API method with its params (None values left out) and returns its result."""
    body = {"method": method, "params": {k: v for k, v in params.items() if v is not None}}
    return _send("/rpc", json.dumps(body).encode("utf-8"))["result"]


def _target(obj):
    """An object as the API names it: its info (as create returns it), its id or its name."""
    if isinstance(obj, dict):
        return {"id": obj["id"]}
    return {"id": obj} if isinstance(obj, int) else {"name": obj}


def create(kind, name=None, position=None, rotation=None, **params):
    """Adds a primitive (box, plane, sphere, cylinder, ...); params are its size fields (Width=1).
    Returns the new object's info (id, name, type, transform, counts)."""
    return call("object.create", kind=kind, name=name, position=position, rotation=rotation, params=params or None)


def unwrap(obj, angle=None, density=None, texture_size=None):
    """Automatic UVs in an Unwrap UVW modifier: returns the modifier index, charts and seams."""
    return call("uv.unwrap", angle=angle, density=density, texture_size=texture_size, **_target(obj))


def export(folder=None):
    """Exports the FiveM resource to folder (default: the project's output folder)."""
    return call("gta.export", folder=folder)
