#!/usr/bin/env python3
"""Stand-in for the Iris Bot program (not the real Discord bot; it never connects to Discord).
SYNEVIA's IrisBotRunner starts it like the real bot: `python3 iniciar_unificado.py` in this folder
(choose it with the setting irisbot.dir; the folder must hold iris_control/), with the environment
DISCORD_TOKEN, IRIS_DATA_DIR, IRIS_PANEL_URL and IRIS_CONTROL_URL. It writes the shared secret to
IRIS_DATA_DIR/control_token.txt, serves the panel (GET /login is public; other pages need the
X-SyneVia-Secret header and greet the X-SyneVia-User it carries) and the control URL
(POST /stop with the secret ends the program).
"""
import os, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

TOKEN = secrets.token_hex(32)
data = os.environ.get("IRIS_DATA_DIR") or os.path.join(os.getcwd(), "data")
os.makedirs(data, exist_ok=True)
with open(os.path.join(data, "control_token.txt"), "w") as f:
    f.write(TOKEN)


def address(variable, default):
    url = urlparse(os.environ.get(variable) or default)
    return (url.hostname or "127.0.0.1", url.port or 80)


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, text, kind="text/html; charset=utf-8"):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def trusted(self):
        return self.headers.get("X-SyneVia-Secret") == TOKEN

    def do_GET(self):
        if self.server is panel and self.path.startswith("/login"):
            return self.reply(200, "<h1>Iris Bot</h1><p>Entra desde SYNEVIA.</p>")
        if not self.trusted():
            return self.reply(403, "Acceso solo desde SYNEVIA.")
        if self.server is control:
            return self.reply(200, '{"running": true}', "application/json")
        self.reply(200, "<h1>Iris Bot</h1><p>Hola, %s (%s). Página %s</p>" % (
            self.headers.get("X-SyneVia-Name", ""), self.headers.get("X-SyneVia-Role", ""), self.path))

    def do_POST(self):
        if self.server is control and self.path == "/stop":
            if not self.trusted():
                return self.reply(403, "Secreto incorrecto.", "text/plain")
            self.reply(200, '{"stopping": true}', "application/json")
            print("Apagado pedido desde SYNEVIA.", flush=True)
            return threading.Thread(target=lambda: (panel.shutdown(), control.shutdown())).start()
        self.do_GET()

    def log_message(self, fmt, *args):
        print("iris bot stand-in: " + fmt % args, flush=True)


panel = ThreadingHTTPServer(address("IRIS_PANEL_URL", "http://127.0.0.1:5000"), Handler)
control = ThreadingHTTPServer(address("IRIS_CONTROL_URL", "http://127.0.0.1:5001"), Handler)
print("Iris Bot (stand-in) con token de Discord %s; panel %s:%d, control %s:%d" % (
    "presente" if os.environ.get("DISCORD_TOKEN") else "ausente", *panel.server_address, *control.server_address), flush=True)
threading.Thread(target=control.serve_forever, daemon=True).start()
panel.serve_forever()
sys.exit(0)
