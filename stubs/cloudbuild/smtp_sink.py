#!/usr/bin/env python3
# SMTP stand-in for the Cloud Build Server's mail host: listens on HOST:PORT (default
# 127.0.0.1:25), accepts every message and stores each as one file <n>.eml in DIR, with the
# envelope sender and recipients (Bcc included) as X-Envelope-From / X-Envelope-To header lines
# above the message text. Plain SMTP only (no TLS, no AUTH), which is what the code's SmtpClient
# uses. Usage: smtp_sink.py DIR [PORT] [HOST]
import os, socketserver, sys, threading

DIR = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 25
HOST = sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1"
lock = threading.Lock()


def store(sender, rcpts, data):
    with lock:
        n = 1 + max([int(f[:-4]) for f in os.listdir(DIR) if f.endswith(".eml") and f[:-4].isdigit()] or [0])
        path = os.path.join(DIR, "%06d.eml" % n)
        with open(path + ".part", "wb") as f:
            f.write(b"X-Envelope-From: " + sender + b"\r\nX-Envelope-To: " + b", ".join(rcpts) + b"\r\n" + data)
        os.rename(path + ".part", path)


class Session(socketserver.StreamRequestHandler):
    def reply(self, text):
        self.wfile.write(text.encode() + b"\r\n")

    def handle(self):
        self.reply("220 localhost SMTP stand-in")
        sender, rcpts = b"", []
        for line in self.rfile:
            cmd = line.rstrip(b"\r\n")
            verb = cmd[:4].upper()
            if verb == b"EHLO":
                self.reply("250-localhost\r\n250 8BITMIME")
            elif verb == b"HELO":
                self.reply("250 localhost")
            elif verb == b"MAIL":
                sender, rcpts = cmd.split(b":", 1)[1].strip(), []
                self.reply("250 OK")
            elif verb == b"RCPT":
                rcpts.append(cmd.split(b":", 1)[1].strip())
                self.reply("250 OK")
            elif verb == b"DATA":
                if not rcpts:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = []
                for dl in self.rfile:
                    if dl in (b".\r\n", b".\n"):
                        break
                    data.append(dl[1:] if dl.startswith(b"..") else dl)
                store(sender, rcpts, b"".join(data))
                sender, rcpts = b"", []
                self.reply("250 OK stored")
            elif verb == b"RSET":
                sender, rcpts = b"", []
                self.reply("250 OK")
            elif verb == b"NOOP":
                self.reply("250 OK")
            elif verb == b"QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(DIR, exist_ok=True)
    Server((HOST, PORT), Session).serve_forever()
