#!/usr/bin/env python3
# Stand-in for the update server, which is not this project's.
# Packs a folder of new files as update.zip under one top folder, writes version.txt for
# FF14TextReaderUpdater.exe into the output folder, and serves both over HTTP on 127.0.0.1
# until it is stopped.
# Usage: serve.py <folder of new files> <port> <output folder>
import functools, hashlib, http.server, os, sys, zipfile

src, port, out = sys.argv[1], int(sys.argv[2]), sys.argv[3]
os.makedirs(out, exist_ok=True)
lines = ["version=1", "archive=http://127.0.0.1:%d/update.zip" % port]
with zipfile.ZipFile(os.path.join(out, "update.zip"), "w", zipfile.ZIP_DEFLATED) as archive:
    for root, _, names in os.walk(src):
        for name in sorted(names):
            path = os.path.join(root, name)
            rel = os.path.relpath(path, src).replace(os.sep, "/")
            archive.write(path, "update/" + rel)
            with open(path, "rb") as f:
                lines.append("file=%s,update,%s" % (rel, hashlib.md5(f.read()).hexdigest()))
with open(os.path.join(out, "version.txt"), "w") as f:
    f.write("\n".join(lines) + "\n")
print("version file: " + os.path.join(os.path.abspath(out), "version.txt"), flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
