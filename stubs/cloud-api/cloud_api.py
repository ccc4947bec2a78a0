#!/usr/bin/env python3
"""Plain stand-in for the BrateTia cloud API, a server that commands devices and cannot be had here.

It answers the routes the program calls, from what each request carries:
  POST /api/v1/devices/{id}/heartbeat   ACTIVE, the request's device id, a Configuration command
                                        and any commands queued for that device
  POST /api/v1/licenses/validate        always refuses
  GET  /discover/service, GET /health   this server's own address, healthy
  GET  /device                          a plain Device Hub page
and, for a person trying the program:
  POST /admin/devices/{id}/commands     queue a command ({"commandId", "commandType", ...})
  GET  /admin/acks                      command acknowledgements received in heartbeats
Usage: python3 stubs/cloud-api/cloud_api.py [port]   (default 5080, bound to 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

QUEUED = {}   # device id -> commands waiting for its next heartbeat
ACKS = []     # acknowledgements received


class Handler(BaseHTTPRequestHandler):
    def _reply(self, status, body, content_type="application/json"):
        data = body.encode() if isinstance(body, str) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _body(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            return json.loads(raw or b"{}")
        except ValueError:
            return {}

    def do_GET(self):
        base = f"http://{self.server.server_address[0]}:{self.server.server_address[1]}"
        if self.path == "/discover/service":
            return self._reply(200, {"apiEndpoint": base, "version": "stand-in", "region": "local"})
        if self.path == "/health":
            return self._reply(200, {"status": "healthy", "version": "stand-in", "clients": {"centralConfigured": True, "telemetryConfigured": True}})
        if self.path == "/admin/acks":
            return self._reply(200, ACKS)
        if self.path.split("?")[0] == "/device":
            return self._reply(200, "<html><body><h1>BrateTia Device Hub</h1></body></html>", "text/html")
        return self._reply(404, {"success": False, "error": "not found"})

    def do_POST(self):
        parts = self.path.split("?")[0].strip("/").split("/")
        body = self._body()
        if parts[:3] == ["api", "v1", "devices"] and len(parts) == 5 and parts[4] == "heartbeat":
            device_id = parts[3]
            ACKS.extend(body.get("commandExecutionResults") or [])
            config = {"commandId": "config", "commandType": "Configuration", "priority": 3,
                      "payload": {"heartbeatIntervalSeconds": 60, "telemetryEnabled": False, "deviceId": device_id}}
            commands = [config] + QUEUED.pop(device_id, [])
            return self._reply(200, {"success": True, "data": {"deviceId": device_id, "deviceState": "ACTIVE", "commands": commands}})
        if parts == ["api", "v1", "licenses", "validate"]:
            return self._reply(200, {"success": True, "data": {"isValid": False, "status": "REFUSED",
                                                                "message": "The licence server refused this licence."}})
        if parts[:2] == ["admin", "devices"] and len(parts) == 4 and parts[3] == "commands":
            QUEUED.setdefault(parts[2], []).append(body)
            return self._reply(202, {"queued": len(QUEUED[parts[2]])})
        return self._reply(404, {"success": False, "error": "not found"})

    def log_message(self, fmt, *args):
        sys.stderr.write("[cloud-api] " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
