#!/usr/bin/env python3
"""Stand-in for the feature-pack server (api.beldenex.example), which is outside this project.

It builds a signed zip from each folder in packs/ (pack.json plus the payload files), answers
/api/feature-packs/check with the highest revision above current_revision for the asked channel
and app version, and serves the zips over HTTPS. Run setup.sh first (hosts entry, certificate).
"""
import argparse
import base64
import hashlib
import io
import json
import ssl
import zipfile
from http.server import HTTPServer, BaseHTTPRequestHandler
from pathlib import Path
from urllib.parse import urlparse, parse_qs

from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

HERE = Path(__file__).resolve().parent
HOST = "api.beldenex.example"


def version_tuple(text):
    return tuple(int(part) for part in text.split("-")[0].split("."))


def build_pack(folder, private_key, key_id):
    meta = json.loads((folder / "pack.json").read_text(encoding="utf-8"))
    payload = sorted(p for p in folder.rglob("*") if p.is_file() and p.name != "pack.json")
    files = []
    for path in payload:
        data = path.read_bytes()
        files.append({"path": path.relative_to(folder).as_posix(), "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
    manifest = json.dumps({
        "schema_version": 1,
        "component": "ui-rules",
        "version": meta["version"],
        "revision": meta["revision"],
        "key_id": key_id,
        "engine_api": 1,
        "min_app_version": meta["min_app_version"],
        "max_app_version_exclusive": meta["max_app_version_exclusive"],
        "created_at": "2026-12-24T00:00:00Z",
        "files": files,
    }, ensure_ascii=False, indent=2).encode("utf-8")
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("manifest.json", manifest)
        archive.writestr("manifest.sig", base64.b64encode(private_key.sign(manifest)).decode() + "\n")
        for path in payload:
            archive.write(path, path.relative_to(folder).as_posix())
    data = buffer.getvalue()
    return dict(meta, zip=data, sha256=hashlib.sha256(data).hexdigest())


class Handler(BaseHTTPRequestHandler):
    packs = []

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/feature-packs/check":
            query = {key: values[0] for key, values in parse_qs(url.query).items()}
            try:
                app = version_tuple(query["app_version"])
                current = int(query.get("current_revision", "0"))
            except (KeyError, ValueError):
                return self.send_body(400, b'{"error":"bad query"}', "application/json")
            matches = [p for p in self.packs
                       if p["channel"] == query.get("channel", "stable") and p["revision"] > current
                       and version_tuple(p["min_app_version"]) <= app < version_tuple(p["max_app_version_exclusive"])]
            body = {"update_available": False}
            if matches:
                best = max(matches, key=lambda p: p["revision"])
                body = {"update_available": True, "pack": {
                    "version": best["version"], "revision": best["revision"],
                    "download_url": f"https://{HOST}/feature-packs/{best['revision']}.zip",
                    "archive_sha256": best["sha256"], "size_bytes": len(best["zip"])}}
            return self.send_body(200, json.dumps(body).encode(), "application/json")
        for pack in self.packs:
            if url.path == f"/feature-packs/{pack['revision']}.zip":
                return self.send_body(200, pack["zip"], "application/zip")
        self.send_body(404, b"not found", "text/plain")

    def send_body(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--packs", default=str(HERE / "packs"))
    parser.add_argument("--private-key", default=str(HERE.parent / "feature-pack-private-key.json"))
    parser.add_argument("--cert", default=str(HERE / "tls" / "server.crt"))
    parser.add_argument("--key", default=str(HERE / "tls" / "server.key"))
    args = parser.parse_args()
    key_file = json.loads(Path(args.private_key).read_text(encoding="utf-8"))
    private_key = Ed25519PrivateKey.from_private_bytes(base64.b64decode(key_file["private_key_raw_base64"]))
    Handler.packs = [build_pack(folder, private_key, key_file["key_id"])
                     for folder in sorted(Path(args.packs).iterdir()) if (folder / "pack.json").exists()]
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server = HTTPServer(("", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"feature-pack server stand-in on https://{HOST}:{args.port}/ with revisions "
          + ", ".join(f"{p['revision']} ({p['channel']})" for p in Handler.packs), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
