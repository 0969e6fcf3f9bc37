"""Shared by the stdio MCP stand-ins (stubs/chart-mcp, stubs/cnki-wanfang-search): the newline-delimited
JSON-RPC 2.0 loop. Each stand-in hands in its name, its tool list and its tool call; a tool's failure goes
back to the caller as an isError result whose text is error_json(message).
"""
import json
import sys


def serve(name, tool_list, call_tool, error_json):
    def handle(msg):
        method = msg.get("method")
        if method == "initialize":
            return {"protocolVersion": msg.get("params", {}).get("protocolVersion", "2024-11-05"),
                    "capabilities": {"tools": {}}, "serverInfo": {"name": name, "version": "stand-in"}}
        if method == "tools/list":
            return {"tools": tool_list()}
        if method == "tools/call":
            params = msg.get("params", {})
            try:
                result = call_tool(params.get("name", ""), params.get("arguments") or {})
                return {"content": [{"type": "text", "text": json.dumps(result, ensure_ascii=False)}], "isError": False}
            except Exception as ex:  # the tool's failure goes back to the caller as its result
                text = json.dumps(error_json(str(ex)), ensure_ascii=False)
                return {"content": [{"type": "text", "text": text}], "isError": True}
        if method == "ping":
            return {}
        raise LookupError(method)

    for line in sys.stdin:
        line = line.strip()
        if not line:
            continue
        msg = json.loads(line)
        if "id" not in msg:
            continue  # notifications need no reply
        try:
            reply = {"jsonrpc": "2.0", "id": msg["id"], "result": handle(msg)}
        except LookupError as ex:
            reply = {"jsonrpc": "2.0", "id": msg["id"], "error": {"code": -32601, "message": f"method not found: {ex}"}}
        sys.stdout.write(json.dumps(reply, ensure_ascii=False) + "\n")
        sys.stdout.flush()
