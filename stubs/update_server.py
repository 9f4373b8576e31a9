#!/usr/bin/env python3
"""Stand-in for the update server that the auto-update service's AutoUpdate asks at CHECK_UPDATE_URL
(https://updates.agent-vendor.example:19178/api/app/check-update); it is not the vendor's server.

usage: python3 stubs/update_server.py RELEASES_DIR     (as root)

RELEASES_DIR holds one folder per version, named by the version. Computed on each request:
  /api/app/check-update     the JSON that VersionInfo reads, for the newest folder
  /releases/<version>.zip   that folder's files as a zip
Setup, done once before serving: a self-signed certificate for the name, trusted through
/usr/local/share/ca-certificates and update-ca-certificates (ca-certificates-mono syncs Mono's
store from it), and the name mapped to 127.0.0.1 in /etc/hosts. It serves HTTPS on 127.0.0.1.
"""
import http.server, io, json, os, re, ssl, subprocess, sys, zipfile

HOST, PORT = "updates.agent-vendor.example", 19178
CERT = f"/usr/local/share/ca-certificates/{HOST}.crt"
KEY = f"/etc/ssl/private/{HOST}.key"


def setup():
    if not (os.path.exists(CERT) and os.path.exists(KEY)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", f"/CN={HOST}", "-addext", f"subjectAltName=DNS:{HOST}",
                        "-keyout", KEY, "-out", CERT], check=True)
        subprocess.run(["update-ca-certificates"], check=True)
    with open("/etc/hosts") as hosts:
        if HOST in hosts.read().split():
            return
    with open("/etc/hosts", "a") as hosts:
        hosts.write(f"127.0.0.1 {HOST}\n")


def versions(releases):
    names = [d for d in os.listdir(releases) if os.path.isdir(os.path.join(releases, d))]
    return sorted(names, key=lambda name: [int(n) for n in re.findall(r"\d+", name)])


def zip_folder(folder):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in files:
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
    return data.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        known = versions(self.server.releases)
        path = self.path.split("?")[0]
        match = re.fullmatch(r"/releases/(.+)\.zip", path)
        if path == "/api/app/check-update" and known:
            newest = known[-1]
            self.reply("application/json", json.dumps({
                "version": newest, "url": f"https://{self.headers['Host']}/releases/{newest}.zip",
                "mandatory": {"value": True, "mode": 1}, "command": "", "status": "ok"}).encode())
        elif match and match.group(1) in known:
            self.reply("application/zip", zip_folder(os.path.join(self.server.releases, match.group(1))))
        else:
            self.send_error(404)

    def reply(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    if len(sys.argv) != 2 or not os.path.isdir(sys.argv[1]):
        sys.exit(__doc__)
    setup()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.releases = os.path.abspath(sys.argv[1])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Serving {server.releases} at https://{HOST}:{PORT}/api/app/check-update", flush=True)
    server.serve_forever()
