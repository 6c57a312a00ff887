"""The Python package and the MCP server against the running editor, end to end: run by the
self-test "scripting API (HTTP) + Python package + MCP server". Exit code 0 when all held."""
import json
import os
import subprocess
import sys

PYTHON = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path.insert(0, PYTHON)
import landenor as pm  # noqa: E402

pm.connect()

# A row of bollards through the package.
made = [pm.create("cylinder", name="py_bollard_%d" % i, position=[i * 1.5, -3, 0], Radius=0.15, Height=1)
        for i in range(4)]
print("created", ", ".join(o["name"] for o in made))
assert [o["name"] for o in made] == ["py_bollard_%d" % i for i in range(4)], made
uv = pm.unwrap(made[0])
print("unwrap:", uv)
assert uv["charts"] > 0, uv
listed = pm.call("scene.list", filter="py_bollard")
assert len(listed) >= 4, listed
try:
    pm.call("object.get", name="no object has this name")
    raise AssertionError("a call on a missing object must fail")
except pm.LandenorError as e:
    print("refused:", e)

# The MCP server, as an AI client starts it.
mcp = subprocess.Popen([sys.executable, "-u", os.path.join(PYTHON, "landenor_mcp.py")],
                       stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True, encoding="utf-8")


def rpc(id, method, params):
    mcp.stdin.write(json.dumps({"jsonrpc": "2.0", "id": id, "method": method, "params": params}) + "\n")
    mcp.stdin.flush()
    reply = json.loads(mcp.stdout.readline())
    assert reply.get("id") == id and "result" in reply, reply
    return reply["result"]


rpc(1, "initialize", {"protocolVersion": "2024-11-05", "capabilities": {}, "clientInfo": {"name": "test_api", "version": "1"}})
names = [t["name"] for t in rpc(2, "tools/list", {})["tools"]]
print("MCP tools:", len(names))
assert "object_create" in names, names
made = rpc(3, "tools/call", {"name": "object_create", "arguments": {"kind": "cylinder", "name": "py_bollard_mcp", "position": [6, -3, 0]}})
assert not made.get("isError") and json.loads(made["content"][0]["text"])["name"] == "py_bollard_mcp", made
mcp.stdin.close()
assert mcp.wait(20) == 0
print("MCP server: object_create made py_bollard_mcp; ended with its input")
