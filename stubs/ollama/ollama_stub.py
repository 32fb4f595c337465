#!/usr/bin/env python3
"""Stand-in for the AI services Valneno calls (not the real Ollama or Anthropic servers): serves
Ollama's GET /api/tags with the model names given on the command line and POST /api/chat
(stream=false), and Anthropic's POST /v1/messages, answering from the request itself: it restates
the last user turn and counts the conversation, so replies follow the input.
Point Valneno at it with the settings valneno.provider=local, valneno.ollama.url=http://127.0.0.1:<port>
and valneno.ollama.model=<one of the models>; or valneno.provider=anthropic,
valneno.anthropic.url=http://127.0.0.1:<port>, valneno.anthropic.model and valneno.anthropic.key.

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
        if self.path not in ("/api/chat", "/v1/messages"):
            return self.send_json(404, {"error": "not found"})
        request = json.loads(self.read_body() or b"{}")
        model = request.get("model", "")
        if self.path == "/v1/messages" and not (self.headers.get("x-api-key") or self.headers.get("Authorization")):
            return self.send_json(401, {"type": "error", "error": {"type": "authentication_error", "message": "missing API key"}})
        if self.path == "/api/chat" and model.split(":")[0] not in [m.split(":")[0] for m in MODELS]:
            return self.send_json(404, {"error": "model '%s' not found" % model})
        messages = request.get("messages", [])
        # Anthropic content may be a list of blocks; Ollama's is a string.
        text = lambda c: c if isinstance(c, str) else "".join(b.get("text", "") for b in c)
        user_turns = [text(m.get("content", "")) for m in messages if m.get("role") == "user"]
        last = user_turns[-1].strip() if user_turns else ""
        words = len(last.split())
        reply = ("Me dijiste: \"%s\" (%d palabras). Llevamos %d mensajes tuyos." % (last, words, len(user_turns))
                 if last else "Hola, ¿en qué te ayudo?")
        if self.path == "/api/chat":
            return self.send_json(200, {"model": model, "message": {"role": "assistant", "content": reply}, "done": True})
        self.send_json(200, {"id": "msg_%d" % len(messages), "type": "message", "role": "assistant", "model": model,
                             "content": [{"type": "text", "text": reply}], "stop_reason": "end_turn",
                             "stop_sequence": None, "usage": {"input_tokens": len(last.split()), "output_tokens": len(reply.split())}})

    def log_message(self, fmt, *args):
        sys.stderr.write("ollama stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    print("Ollama stand-in on 127.0.0.1:%d, models %s" % (PORT, ", ".join(MODELS)), flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
