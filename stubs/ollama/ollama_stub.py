#!/usr/bin/env python3
"""Stand-in for an Ollama server (not the real AI service): serves GET /api/tags with the model
names given on the command line and POST /api/chat (stream=false), answering from the request
itself: it restates the last user turn and counts the conversation, so replies follow the input.
Point Valneno at it with the settings valneno.provider=local, valneno.ollama.url=http://127.0.0.1:<port>
and valneno.ollama.model=<one of the models>.

Usage: python3 stubs/ollama/ollama_stub.py [port=11434] [model=gemma3 ...]
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
MODELS = sys.argv[2:] or ["gemma3"]


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, value):
        body = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                self.rfile.readline()
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def do_GET(self):
        if self.path == "/api/tags":
            self.send_json(200, {"models": [{"name": m if ":" in m else m + ":latest"} for m in MODELS]})
        else:
            self.send_json(404, {"error": "not found"})

    def do_POST(self):
        if self.path != "/api/chat":
            return self.send_json(404, {"error": "not found"})
        request = json.loads(self.read_body() or b"{}")
        model = request.get("model", "")
        if model.split(":")[0] not in [m.split(":")[0] for m in MODELS]:
            return self.send_json(404, {"error": "model '%s' not found" % model})
        messages = request.get("messages", [])
        user_turns = [m.get("content", "") for m in messages if m.get("role") == "user"]
        last = user_turns[-1].strip() if user_turns else ""
        words = len(last.split())
        reply = ("Me dijiste: \"%s\" (%d palabras). Llevamos %d mensajes tuyos." % (last, words, len(user_turns))
                 if last else "Hola, ¿en qué te ayudo?")
        self.send_json(200, {"model": model, "message": {"role": "assistant", "content": reply}, "done": True})

    def log_message(self, fmt, *args):
        sys.stderr.write("ollama stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    print("Ollama stand-in on 127.0.0.1:%d, models %s" % (PORT, ", ".join(MODELS)), flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
