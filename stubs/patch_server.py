#!/usr/bin/env python3
"""Stand-in for the game's patch server: serves one folder on 127.0.0.1.

GET /manifest.json  the folder's file list (version, built_at, files with path, size and sha256,
                    and files_base when --files-base is given), built at start.
GET /files/<path>   that file's bytes. Anything else is 404.
--tls serves https with a self-signed certificate for 127.0.0.1 (made with openssl when absent)
and prints its pin, the value tls_pin in launcher.json takes.
"""
import argparse
import datetime
import hashlib
import http.server
import json
import os
import ssl
import subprocess
import urllib.parse


def build_manifest(root, version, files_base):
    files = []
    for folder, _, names in os.walk(root):
        for name in sorted(names):
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            rel = os.path.relpath(full, root).replace(os.sep, "/")
            files.append({"path": rel, "size": os.path.getsize(full), "sha256": digest})
    manifest = {"version": version,
                "built_at": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
                "files": files}
    if files_base:
        manifest["files_base"] = files_base
    return json.dumps(manifest, ensure_ascii=False, indent=2).encode("utf-8")


def make_handler(root, manifest):
    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = urllib.parse.urlsplit(self.path).path
            if path == "/manifest.json":
                return self.send(manifest, "application/json; charset=utf-8")
            if path.startswith("/files/"):
                rel = urllib.parse.unquote(path[len("/files/"):], encoding="utf-8")
                full = os.path.realpath(os.path.join(root, rel))
                if full.startswith(os.path.realpath(root) + os.sep) and os.path.isfile(full):
                    with open(full, "rb") as f:
                        return self.send(f.read(), "application/octet-stream")
            self.send_error(404)

        def send(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    return Handler


def tls_context(cert, key):
    if not os.path.exists(cert) or not os.path.exists(key):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, stderr=subprocess.DEVNULL)
    with open(cert) as f:
        pin = hashlib.sha256(ssl.PEM_cert_to_DER_cert(f.read())).hexdigest()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context, pin


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("folder", help="the folder to serve")
    parser.add_argument("--port", type=int, default=7778)
    parser.add_argument("--version", default="1.0.0")
    parser.add_argument("--files-base", help="mirror URL written to the manifest's files_base")
    parser.add_argument("--tls", action="store_true", help="serve https")
    args = parser.parse_args()

    manifest = build_manifest(args.folder, args.version, args.files_base)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(args.folder, manifest))
    scheme = "http"
    if args.tls:
        os.makedirs(os.path.join(here, "out"), exist_ok=True)
        context, pin = tls_context(os.path.join(here, "out", "cert.pem"), os.path.join(here, "out", "key.pem"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
        scheme = "https"
        print("tls_pin:", pin, flush=True)
    print("serving %s on %s://127.0.0.1:%d/" % (args.folder, scheme, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
