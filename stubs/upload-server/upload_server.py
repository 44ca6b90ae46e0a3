#!/usr/bin/env python3
"""
Stand-in for the three upload services Sharing.cs speaks, for runs on this machine (python3
standard library only). It listens on 127.0.0.1 and answers:

  GitHub contents API (setting GitHubApi = http://127.0.0.1:PORT)
    GET  /repos/{owner}/{repo}                    the Test button: full_name, private
    PUT  /repos/{owner}/{repo}/contents/{path}    JSON with base64 "content" -> content.download_url, html_url
  Jira attachments (setting JiraSite = http://127.0.0.1:PORT)
    GET  /rest/api/3/myself                       the Test button: displayName
    POST /rest/api/3/issue/{KEY}/attachments      multipart, needs X-Atlassian-Token: no-check
  Custom upload (setting CustomUploadUrl = http://127.0.0.1:PORT/upload)
    POST /upload                                  multipart field --field -> JSON with the URL at --key

What it receives is stored under --dir and served back from /files/... (the URLs it answers).
A request without credentials in its auth header gets 401 (Authorization for GitHub and Jira,
--header for the custom upload); with --token, the credential must be that token.

  python3 stubs/upload-server/upload_server.py [--port 8765] [--dir uploads] [--token T]
                                               [--field file] [--key url] [--header Authorization]
--port 0 picks a free port. The first line printed is the base URL.
"""
import argparse, base64, email.parser, email.policy, hashlib, json, mimetypes, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser(description="Stand-in GitHub / Jira / custom upload server")
ap.add_argument("--port", type=int, default=8765)
ap.add_argument("--dir", default="uploads")
ap.add_argument("--token")
ap.add_argument("--field", default="file")
ap.add_argument("--key", default="url")
ap.add_argument("--header", default="Authorization")
args = ap.parse_args()
root = os.path.abspath(args.dir)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj, ctype="application/json"):
        data = obj if isinstance(obj, bytes) else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorised(self, header, error):
        """True when the header carries a credential (the --token one, if given); else answers 401."""
        v = self.headers.get(header, "").strip()
        if v.startswith("Basic "):
            try:
                v = base64.b64decode(v[6:]).decode().partition(":")[2]
            except ValueError:
                v = ""
        v = re.sub(r"^(Bearer|token) ", "", v).strip()
        if v and (args.token is None or v == args.token):
            return True
        self.reply(401, error)
        return False

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def parts(self):
        """The multipart body as (field name, file name, bytes)."""
        head = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + self.body())
        if not msg.is_multipart():
            return []
        return [(p.get_param("name", header="content-disposition"), p.get_filename(), p.get_payload(decode=True))
                for p in msg.iter_parts()]

    def store(self, rel, data):
        """Keeps data at root/rel (never outside root); returns the URL that serves it."""
        path = os.path.normpath(os.path.join(root, rel))
        if not path.startswith(root + os.sep):
            raise ValueError("bad path")
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(data)
        return "http://%s/files/%s" % (self.headers.get("Host"), urllib.parse.quote(os.path.relpath(path, root).replace(os.sep, "/")))

    def route(self):
        return [urllib.parse.unquote(s) for s in urllib.parse.urlsplit(self.path).path.strip("/").split("/")]

    def do_GET(self):
        p = self.route()
        if p[:1] == ["files"]:
            path = os.path.normpath(os.path.join(root, *p[1:]))
            if path.startswith(root + os.sep) and os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.reply(200, f.read(), mimetypes.guess_type(path)[0] or "application/octet-stream")
        elif len(p) == 3 and p[0] == "repos":
            if self.authorised("Authorization", {"message": "Bad credentials"}):
                return self.reply(200, {"full_name": p[1] + "/" + p[2], "private": False})
            return
        elif p == ["rest", "api", "3", "myself"]:
            if self.authorised("Authorization", {"errorMessages": ["Client must be authenticated to access this resource."]}):
                user = base64.b64decode(self.headers["Authorization"][6:]).decode().partition(":")[0]
                return self.reply(200, {"displayName": user, "emailAddress": user})
            return
        self.reply(404, {"message": "Not Found"})

    def do_PUT(self):
        p = self.route()
        if len(p) < 5 or p[0] != "repos" or p[3] != "contents":
            return self.reply(404, {"message": "Not Found"})
        if not self.authorised("Authorization", {"message": "Bad credentials"}):
            return
        try:
            req = json.loads(self.body())
            data = base64.b64decode(req["content"], validate=True)
            req["message"]
        except (ValueError, KeyError, TypeError):
            return self.reply(422, {"message": "Invalid request. \"message\" and base64 \"content\" are required."})
        rel = os.path.join("github", p[1], p[2], req.get("branch", "main"), *p[4:])
        if os.path.exists(os.path.join(root, rel)) and "sha" not in req:
            return self.reply(422, {"message": "Invalid request.\n\n\"sha\" wasn't supplied."})
        url = self.store(rel, data)
        self.reply(201, {"content": {"name": p[-1], "path": "/".join(p[4:]), "sha": hashlib.sha1(data).hexdigest(),
                                     "size": len(data), "download_url": url, "html_url": url},
                         "commit": {"message": req["message"]}})

    def do_POST(self):
        p = self.route()
        if len(p) == 6 and p[:4] == ["rest", "api", "3", "issue"] and p[5] == "attachments":
            if not self.authorised("Authorization", {"errorMessages": ["Client must be authenticated to access this resource."]}):
                return
            if self.headers.get("X-Atlassian-Token") != "no-check":
                return self.reply(403, b"XSRF check failed", "text/plain")
            files = [(n, fn, d) for n, fn, d in self.parts() if n == "file" and fn]
            if not files:
                return self.reply(400, {"errorMessages": ["No file was attached."]})
            out = [{"id": str(i + 1), "filename": fn, "size": len(d), "content": self.store(os.path.join("jira", p[4], os.path.basename(fn)), d)}
                   for i, (n, fn, d) in enumerate(files)]
            return self.reply(200, out)
        if p == ["upload"]:
            if not self.authorised(args.header, {"message": "Unauthorized"}):
                return
            files = [(fn, d) for n, fn, d in self.parts() if n == args.field and fn]
            if not files:
                return self.reply(400, {"message": "No file in field \"%s\"." % args.field})
            obj = self.store(os.path.join("custom", os.path.basename(files[0][0])), files[0][1])
            for k in reversed(args.key.split(".")):
                obj = {k: obj}
            return self.reply(200, obj)
        self.reply(404, {"message": "Not Found"})


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print("http://127.0.0.1:%d  (files in %s)" % (server.server_address[1], root), flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
