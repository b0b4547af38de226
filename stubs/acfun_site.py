#!/usr/bin/env python3
"""Stand-in for the AcFun web site, serving what acfun.json beside it holds.

Usage: acfun_site.py PORT WORKDIR. An HTTP proxy on 127.0.0.1:PORT that answers CONNECT for
www.acfun.cn by terminating TLS with a certificate for that name (WORKDIR/acfun.crt), then serves
the video and article pages, the comment pages and the signed-in user's info. It serves each
video quality's HLS playlist and segments, made with ffmpeg at start, on plain http from the same
port. WORKDIR/ready appears once it listens."""
import http.server, json, math, os, ssl, subprocess, sys, urllib.parse

SITE = "www.acfun.cn"
PAGE_SIZE = 2
port, work = int(sys.argv[1]), sys.argv[2]
data = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "acfun.json"), encoding="utf-8"))


def hls_name(vid, quality):
    return f"ac{vid}_{quality['qualityType']}"


def make_media():
    for vid, video in data["videos"].items():
        for quality in video["qualities"]:
            name, height = hls_name(vid, quality), int(quality["qualityType"].rstrip("p"))
            subprocess.run(["ffmpeg", "-loglevel", "error", "-y", "-f", "lavfi", "-i",
                            f"testsrc=duration={video['duration']}:size={height * 16 // 9}x{height}:rate=25",
                            "-c:v", "libx264", "-preset", "ultrafast", "-g", "50", "-f", "hls", "-hls_time", "2",
                            "-hls_list_size", "0", "-hls_segment_filename", os.path.join(work, name + ".%d.ts"),
                            os.path.join(work, name + ".m3u8")], check=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + SITE,
                    "-addext", "subjectAltName=DNS:" + SITE, "-keyout", os.path.join(work, "acfun.key"),
                    "-out", os.path.join(work, "acfun.crt")], check=True, capture_output=True)


def info(kind, rid, item):
    body = {k: item[k] for k in ("title", "createTime", "danmakuCount", "viewCount", "stowCount", "bananaCount")}
    body.update(user=data["up"][item["up"]], commentCount=len(data["comments"].get(rid, [])))
    if kind == "v":
        body["dougaId"] = int(rid)
        sets = [{"representation": [dict(q, url=f"http://127.0.0.1:{port}/hls/{hls_name(rid, q)}.m3u8")
                                    for q in item["qualities"]]}]
        body["currentVideoInfo"] = {"ksPlayJson": json.dumps({"adaptationSet": sets}, ensure_ascii=False)}
    else:
        body["articleId"] = int(rid)
    flag = "videoInfo" if kind == "v" else "articleInfo"
    return (f"<!DOCTYPE html><html><head><title>{item['title']} - AcFun</title></head><body><script>\n"
            f"window.{flag} = {json.dumps(body, ensure_ascii=False)};\n</script></body></html>")


def comments(query):
    items = data["comments"].get(query.get("sourceId", [""])[0], [])
    page = int(query.get("page", ["1"])[0])
    root = [dict(c, floor=i + 1) for i, c in enumerate(items)][(page - 1) * PAGE_SIZE:page * PAGE_SIZE]
    return {"result": 0, "rootComments": root, "pageSize": PAGE_SIZE,
            "totalPage": math.ceil(len(items) / PAGE_SIZE), "curPage": page}


def personal_info(cookie_header):
    sent = dict(p.strip().split("=", 1) for p in cookie_header.split(";") if "=" in p)
    for user in data["users"]:
        if all(sent.get(k) == v for k, v in user["cookies"].items()):
            return {"result": 0, "info": {"userName": user["userName"]}}
    return {"result": -401, "error_msg": "not signed in"}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path.split(":")[0] != SITE:
            return self.send_error(502, "only " + SITE + " is served here")
        self.send_response(200)
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        parts, query = url.path.strip("/").split("/"), urllib.parse.parse_qs(url.query)
        if len(parts) == 2 and parts[0] in ("v", "a") and parts[1].startswith("ac"):
            item = data["videos" if parts[0] == "v" else "articles"].get(parts[1][2:])
            return self.reply(info(parts[0], parts[1][2:], item), "text/html") if item else self.send_error(404)
        if url.path == "/rest/pc-direct/comment/list":
            return self.reply(json.dumps(comments(query)), "application/json")
        if url.path == "/rest/pc-direct/user/personalInfo":
            return self.reply(json.dumps(personal_info(self.headers.get("Cookie", ""))), "application/json")
        path = os.path.join(work, parts[-1])
        if parts[0] == "hls" and len(parts) == 2 and os.path.isfile(path):
            return self.reply(open(path, "rb").read(), "application/octet-stream")
        self.send_error(404)

    def log_message(self, *args):
        pass

    def reply(self, body, kind):
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Server(http.server.ThreadingHTTPServer):
    def handle_error(self, request, address):
        if not isinstance(sys.exc_info()[1], ConnectionError):  # a client that went away is no fault
            super().handle_error(request, address)


make_media()
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(os.path.join(work, "acfun.crt"), os.path.join(work, "acfun.key"))
server = Server(("127.0.0.1", port), Handler)
open(os.path.join(work, "ready"), "w").close()
server.serve_forever()
