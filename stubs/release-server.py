#!/usr/bin/env python3
# Stand-in for GitHub's release API and for Star-Launcher's own update feed, which cannot be had here.
# It serves, on 127.0.0.1 only:
#   GET /repos/<owner>/<name>/releases/latest    the newest tag folder of ROOT/<owner>/<name>/ as
#                                                {"tag_name": tag, "assets": [{"name", "browser_download_url"}]}
#   GET /download/<owner>/<name>/<tag>/<file>    that release file
# and, given --star-launcher-exe and --version, a release ZIP of Star-Launcher built from that executable
# (one folder with README.md, release-manifest.json, SHA256SUMS.txt and Star-Launcher.exe) with its feed:
#   GET /star-launcher/feed.json                 {"version", "displayVersion", "url", "size", "sha256"}
#   GET /star-launcher/<zip name>                the ZIP
# Usage: release-server.py ROOT [--port 8080] [--star-launcher-exe PATH --version X.Y.Z]
# Then point ControllerReleaseApiBaseUrl at http://127.0.0.1:PORT/ and SelfUpdateFeedUrl at
# http://127.0.0.1:PORT/star-launcher/feed.json in Star-Launcher.exe.config.
import argparse
import hashlib
import io
import json
import os
import re
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote


def version_key(tag):
    return [int(part) for part in re.findall(r"\d+", tag)]


def build_release_zip(executable, version):
    with open(executable, "rb") as f:
        exe = f.read()
    digest = hashlib.sha256(exe).hexdigest()
    manifest = {"product": "Star-Launcher", "channel": "Stable", "version": version,
                "files": [{"name": "Star-Launcher.exe", "size": len(exe), "sha256": digest}]}
    folder = "Star-Launcher-" + version + "/"
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr(folder + "README.md", "# Star-Launcher " + version + "\n")
        archive.writestr(folder + "release-manifest.json", json.dumps(manifest))
        archive.writestr(folder + "SHA256SUMS.txt", digest + "  Star-Launcher.exe\n")
        archive.writestr(folder + "Star-Launcher.exe", exe)
    return buffer.getvalue()


def make_handler(root, port, star_launcher):
    base = "http://127.0.0.1:%d/" % port

    class Handler(BaseHTTPRequestHandler):
        def send(self, status, body, content_type="application/octet-stream"):
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            parts = [unquote(part) for part in self.path.split("?")[0].strip("/").split("/")]
            if any(part in ("", ".", "..") for part in parts):
                return self.send(404, b"not found", "text/plain")
            if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
                folder = os.path.join(root, parts[1], parts[2])
                tags = sorted((tag for tag in os.listdir(folder) if os.path.isdir(os.path.join(folder, tag))), key=version_key) \
                    if os.path.isdir(folder) else []
                if not tags:
                    return self.send(404, b'{"message": "Not Found"}', "application/json")
                tag = tags[-1]
                assets = [{"name": name, "browser_download_url": base + "download/" + "/".join(quote(p) for p in (parts[1], parts[2], tag, name))}
                          for name in sorted(os.listdir(os.path.join(folder, tag)))]
                return self.send(200, json.dumps({"tag_name": tag, "assets": assets}).encode(), "application/json")
            if len(parts) == 5 and parts[0] == "download":
                path = os.path.join(root, *parts[1:])
                if os.path.isfile(path):
                    with open(path, "rb") as f:
                        return self.send(200, f.read())
            if star_launcher and len(parts) == 2 and parts[0] == "star-launcher":
                if parts[1] == "feed.json":
                    return self.send(200, json.dumps(star_launcher["feed"]).encode(), "application/json")
                if parts[1] == star_launcher["zip_name"]:
                    return self.send(200, star_launcher["zip"], "application/zip")
            return self.send(404, b"not found", "text/plain")

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Local release server for trying Star-Launcher's update checks.")
    parser.add_argument("root", help="folder of <owner>/<name>/<tag>/<asset files>")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--star-launcher-exe", help="a built Star-Launcher.exe to offer as a self-update")
    parser.add_argument("--version", help="the version that executable carries, such as 2.7.0")
    args = parser.parse_args()
    star_launcher = None
    if args.star_launcher_exe:
        if not args.version:
            parser.error("--version is required with --star-launcher-exe")
        data = build_release_zip(args.star_launcher_exe, args.version)
        zip_name = "Star-Launcher-" + args.version + ".zip"
        star_launcher = {"zip": data, "zip_name": zip_name, "feed": {
            "version": args.version, "displayVersion": "Star-Launcher " + args.version,
            "url": "http://127.0.0.1:%d/star-launcher/%s" % (args.port, zip_name),
            "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}}
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(os.path.abspath(args.root), args.port, star_launcher))
    print("Serving releases from %s on http://127.0.0.1:%d/" % (args.root, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
