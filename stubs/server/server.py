#!/usr/bin/env python3
"""Stand-in for the maker's servers: the update API (api.example), the audio API
(audio.example) and the static files they hand out (packages, carousel images, mp3).

One HTTPS server (standard library only) on 127.0.0.1, certificate from .cert/ beside
this file (made by setup.sh).  Usage: server.py --data DIR [--port 443]

Data folder DIR:
  resource/<version>.zip   resource packages; <version> is digits and dots.  The client
                           sorts the list as strings, so use one fixed width (20250101).
  shell/<version>.exe      shell installers; <version> is "A.B" as the client reads it
                           (A*1000 + first three digits of B), e.g. 1.1.exe
  shell/<version>.mechanism  optional, holds 0 (install at next start) or 1 (ask, default)
  hot.txt                  hot voice texts, one a line (lines starting with # skipped)
  audio/<MD5>.mp3          mp3 cache, made here with espeak-ng (voice cmn) and lame
  anything else            served as it is by GET (e.g. img/a.png)

POST bodies are JSON; answers are WebResult {success, msg, data, code}:
  /api/WinFormApi/GetResourceList      {strVersion}  -> [VersionInfo] newer than strVersion
  /api/WinFormApi/GetShellPackageList  {version}     -> [VersionInfo + VM_MD5, VM_UpdateMechanism]
                                                        newer than version (all if none)
  /api/WinFormApi/UpdateCount          {strVersion}  -> {version, count}
  /api/WinFormApi/UpdateShellCount     {strVersion}  -> {version, count}
  /api/AudioResource/GetAudioByText    {text}        -> {GID, AR_Text, AR_FileUrl}
  /api/AudioResource/GetHotAudioList   {}            -> [{AR_Text, AR_TextHash, AR_FileUrl}]
URLs in answers use the Host the request came to.  Counts are kept in memory.
Anything else: 404 text/plain.  One line per request on stderr.
"""
import argparse
import hashlib
import json
import os
import re
import ssl
import subprocess
import sys
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

DATA = "."
COUNTS = {}
TEXTS = {}
LOCK = threading.Lock()


def resource_key(version):
    return [int(n) for n in re.findall(r"\d+", version or "")]


def shell_millis(version):
    # The client's reading: "A.B" -> A * 1000 + B cut or padded to three digits.
    parts = (version or "").strip().split(".")
    b = (parts[1] if len(parts) > 1 else "0").ljust(3, "0")[:3]
    try:
        return int(parts[0]) * 1000 + int(b)
    except ValueError:
        return None


def packages(folder, ext):
    path = os.path.join(DATA, folder)
    names = sorted(os.listdir(path)) if os.path.isdir(path) else []
    return [(n[:-len(ext)], os.path.join(path, n)) for n in names if n.endswith(ext)]


def read_text(path, default=""):
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8-sig") as f:
        return f.read()


def text_hash(text):
    return hashlib.md5(text.encode("utf-8")).hexdigest().upper()


def make_mp3(text):
    """Makes (once) the mp3 of text in DATA/audio and answers its file name."""
    name = text_hash(text) + ".mp3"
    path = os.path.join(DATA, "audio", name)
    with LOCK:
        TEXTS[name] = text
        if not os.path.exists(path):
            os.makedirs(os.path.dirname(path), exist_ok=True)
            tts = subprocess.run(["espeak-ng", "-v", "cmn", "--stdout", text],
                                 capture_output=True, check=True)
            subprocess.run(["lame", "--quiet", "-", path + ".tmp"], input=tts.stdout, check=True)
            os.replace(path + ".tmp", path)
    return name


class Handler(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=DATA, **kwargs)

    def log_message(self, fmt, *args):
        headers = getattr(self, "headers", None)
        host = headers.get("Host", "-") if headers else "-"
        sys.stderr.write("%s %s %s\n" % (self.log_date_time_string(), host, fmt % args))

    def log_error(self, fmt, *args):
        pass

    def reply(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_error(self, code, message=None, explain=None):
        text = message or self.responses.get(code, ("error",))[0]
        self.reply(code, (text + "\n").encode("utf-8"), "text/plain; charset=utf-8")

    def list_directory(self, path):
        self.send_error(404, "Not Found")

    def url(self, path):
        return "https://%s/%s" % (self.headers.get("Host", "api.example"), path)

    def do_GET(self):
        name = os.path.basename(self.path.split("?")[0])
        if self.path.startswith("/audio/") and name in TEXTS:
            try:
                make_mp3(TEXTS[name])
            except (OSError, subprocess.CalledProcessError) as e:
                return self.send_error(500, str(e))
        super().do_GET()

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8") or "{}")
            if not isinstance(body, dict):
                raise ValueError("body is not a JSON object")
        except ValueError as e:
            return self.result(False, "bad request: %s" % e, None, "400")
        route = {
            "/api/WinFormApi/GetResourceList": self.resource_list,
            "/api/WinFormApi/GetShellPackageList": self.shell_list,
            "/api/WinFormApi/UpdateCount": lambda b: self.count("resource", b),
            "/api/WinFormApi/UpdateShellCount": lambda b: self.count("shell", b),
            "/api/AudioResource/GetAudioByText": self.audio_by_text,
            "/api/AudioResource/GetHotAudioList": self.hot_list,
        }.get(self.path.split("?")[0])
        if route is None:
            return self.send_error(404, "Not Found")
        try:
            self.result(True, "ok", route(body), "200")
        except ValueError as e:
            self.result(False, str(e), None, "400")
        except (OSError, subprocess.CalledProcessError) as e:
            self.result(False, str(e), None, "500")

    def result(self, success, msg, data, code):
        body = {"success": success, "msg": msg, "data": data, "code": code}
        self.reply(200, json.dumps(body, ensure_ascii=False).encode("utf-8"),
                   "application/json; charset=utf-8")

    def resource_list(self, body):
        have = resource_key(str(body.get("strVersion") or ""))
        found = [(resource_key(v), v, p) for v, p in packages("resource", ".zip")]
        return [{"VM_Version": v, "VM_Size": os.path.getsize(p),
                 "VM_VersionUrl": self.url("resource/" + v + ".zip")}
                for k, v, p in sorted(found) if k > have]

    def shell_list(self, body):
        have = shell_millis(str(body.get("version") or body.get("data") or ""))
        answer = []
        for v, p in packages("shell", ".exe"):
            ms = shell_millis(v)
            if ms is None or (have is not None and ms <= have):
                continue
            with open(p, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            mech = read_text(p[:-4] + ".mechanism", "1").strip()
            answer.append((ms, {"VM_Version": v, "VM_Size": os.path.getsize(p),
                                "VM_VersionUrl": self.url("shell/" + v + ".exe"),
                                "VM_MD5": md5, "VM_UpdateMechanism": 0 if mech == "0" else 1}))
        return [item for ms, item in sorted(answer, key=lambda a: a[0])]

    def count(self, kind, body):
        version = str(body.get("strVersion") or body.get("data") or "")
        with LOCK:
            COUNTS[(kind, version)] = COUNTS.get((kind, version), 0) + 1
            return {"version": version, "count": COUNTS[(kind, version)]}

    def audio_by_text(self, body):
        text = str(body.get("text") or "").strip()
        if not text:
            raise ValueError("text is empty")
        name = make_mp3(text)
        return {"GID": int(name[:12], 16), "AR_Text": text, "AR_FileUrl": self.url("audio/" + name)}

    def hot_list(self, body):
        answer = []
        lines = read_text(os.path.join(DATA, "hot.txt")).splitlines()
        for text in [t.strip() for t in lines if t.strip() and not t.startswith("#")]:
            name = text_hash(text) + ".mp3"
            with LOCK:
                TEXTS[name] = text
            answer.append({"AR_Text": text, "AR_TextHash": name[:-4],
                           "AR_FileUrl": self.url("audio/" + name)})
        return answer


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        sys.stderr.write("%s: %s\n" % (client_address[0], sys.exc_info()[1]))


def main():
    global DATA
    parser = argparse.ArgumentParser(description="Stand-in HTTPS server for the update and audio APIs")
    parser.add_argument("--data", required=True)
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    DATA = os.path.abspath(args.data)
    cert = os.path.join(os.path.dirname(os.path.abspath(__file__)), ".cert")
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(cert, "server.crt"), os.path.join(cert, "server.key"))
    server = Server(("127.0.0.1", args.port), Handler)
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    sys.stderr.write("serving %s on https://127.0.0.1:%d\n" % (DATA, args.port))
    server.serve_forever()


if __name__ == "__main__":
    main()
