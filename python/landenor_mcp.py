"""Landenor's MCP server: lets an AI client drive the editor (Preferences > Python API gives the
client's config). JSON-RPC 2.0, one message a line on stdin and stdout: initialize, tools/list
(each method of the editor's scripting server is a tool) and tools/call (one API call, through
the landenor package beside this file). It ends when its input closes."""
import base64
import json
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import landenor  # noqa: E402

# The API's parameter types as JSON schema.
SCHEMA = {
    "int": {"type": "integer"}, "number": {"type": "number"}, "float": {"type": "number"},
    "bool": {"type": "boolean"}, "string": {"type": "string"}, "object": {"type": "object"},
    "array": {"type": "array"}, "vec3": {"type": "array", "items": {"type": "number"}, "minItems": 3, "maxItems": 3},
}


def tool_name(method):
    """MCP clients take letters, digits, _ and - in a tool's name: scene.list becomes scene_list."""
    return method.replace(".", "_")


def tools():
    out = []
    for m in landenor.methods():
        props = {p["name"]: dict(SCHEMA.get(p["type"], {}), description=p["description"]) for p in m["params"]}
        out.append({"name": tool_name(m["name"]), "description": m["description"],
                    "inputSchema": {"type": "object", "properties": props,
                                    "required": [p["name"] for p in m["params"] if p["required"]]}})
    return {"tools": out}


def call_tool(name, args):
    method = next((m["name"] for m in landenor.methods() if tool_name(m["name"]) == name), name)
    try:
        result = landenor.call(method, **args)
    except landenor.LandenorError as e:
        return {"content": [{"type": "text", "text": str(e)}], "isError": True}
    content = [{"type": "text", "text": json.dumps(result)}]
    # A picture the call wrote (splat.view, splat.section) goes back as an image.
    path = result.get("path") if isinstance(result, dict) else None
    if isinstance(path, str) and path.lower().endswith(".png") and os.path.isfile(path):
        with open(path, "rb") as f:
            content.append({"type": "image", "mimeType": "image/png", "data": base64.b64encode(f.read()).decode("ascii")})
    return {"content": content}


def initialize(params):
    return {"protocolVersion": "2024-11-05", "capabilities": {"tools": {}},
            "serverInfo": {"name": "landenor", "version": "0.1"}}


HANDLERS = {
    "initialize": initialize,
    "tools/list": lambda params: tools(),
    "tools/call": lambda params: call_tool(params["name"], params.get("arguments") or {}),
}


def reply(line):
    """The answer to one line, or None for a notification."""
    try:
        msg = json.loads(line)
    except ValueError as e:
        return {"jsonrpc": "2.0", "id": None, "error": {"code": -32700, "message": str(e)}}
    if "id" not in msg:
        return None
    out = {"jsonrpc": "2.0", "id": msg["id"]}
    handler = HANDLERS.get(msg.get("method"))
    if handler is None:
        out["error"] = {"code": -32601, "message": "Method not found: %s" % msg.get("method")}
        return out
    try:
        out["result"] = handler(msg.get("params") or {})
    except Exception as e:
        out["error"] = {"code": -32603, "message": str(e)}
    return out


def main():
    for line in sys.stdin:
        out = reply(line) if line.strip() else None
        if out is not None:
            sys.stdout.write(json.dumps(out, separators=(",", ":")) + "\n")
            sys.stdout.flush()


if __name__ == "__main__":
    main()
