#!/usr/bin/env python3
"""Stand-in for an outside SMTP server (not the real mail service): a plain SMTP listener without
TLS or login that accepts every message and stores it as an .eml file in a folder, printing the
recipient and subject. Point the core at it with the settings auth.smtp.host=127.0.0.1,
auth.smtp.port=<port>, auth.smtp.security=none.

Usage: python3 stubs/smtp/smtp_stub.py [port=2525] [folder=run/mail]
"""
import os, socketserver, sys, time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 2525
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.path.join("run", "mail")


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 localhost SMTP stand-in")
        sender, recipients = None, []
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            command = raw.decode("utf-8", "replace").strip()
            verb = command[:4].upper()
            if verb == "EHLO":
                self.reply("250-localhost")
                self.reply("250 8BITMIME")
            elif verb == "HELO":
                self.reply("250 localhost")
            elif verb == "MAIL":
                sender, recipients = command.split(":", 1)[1].strip(), []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(command.split(":", 1)[1].strip().strip("<>"))
                self.reply("250 OK")
            elif verb == "DATA":
                if not recipients:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End with <CRLF>.<CRLF>")
                lines = []
                while True:
                    line = self.rfile.readline()
                    if not line or line in (b".\r\n", b".\n"):
                        break
                    lines.append(line[1:] if line.startswith(b"..") else line)
                self.store(sender, recipients, b"".join(lines))
                self.reply("250 Queued")
            elif verb == "RSET":
                sender, recipients = None, []
                self.reply("250 OK")
            elif verb == "NOOP":
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")

    def store(self, sender, recipients, data):
        os.makedirs(FOLDER, exist_ok=True)
        path = os.path.join(FOLDER, "%d-%d.eml" % (time.time_ns(), os.getpid()))
        with open(path, "wb") as f:
            f.write(data)
        subject = next((l[8:].strip() for l in data.decode("utf-8", "replace").splitlines()
                        if l.lower().startswith("subject:")), "")
        print("mail from %s to %s: %s -> %s" % (sender, ", ".join(recipients), subject, path), flush=True)


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Session) as server:
        print("SMTP stand-in on 127.0.0.1:%d, mail in %s" % (PORT, FOLDER), flush=True)
        server.serve_forever()
