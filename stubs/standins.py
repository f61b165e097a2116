#!/usr/bin/env python3
"""Stand-ins for the outside servers that the services call, for machines that can't reach them.

    python3 stubs/standins.py COMMAND [ARGS...]

starts them, runs COMMAND with the environment pointing at them, stops them and exits with
COMMAND's status. The project's own URLs are unchanged:
- the job boards and the licence server are reached through an HTTPS proxy on 127.0.0.1 that ends
  TLS itself with a throwaway certificate (HTTPS_PROXY, and SSL_CERT_FILE naming its CA);
- the local AI server is a plain stand-in for a language model on 127.0.0.1:11434, the address that
  the default `ollamaUrl` setting names.
Postings come from stubs/postings.json; their ages in days become dates when they are served.
Needs Python 3's standard library and the openssl command.
"""
import json
import os
import ssl
import subprocess
import sys
import tempfile
import threading
from datetime import datetime, timedelta, timezone
from email.utils import format_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
BOARD_HOSTS = {
    "himalayas.app": "himalayas",
    "jobicy.com": "jobicy",
    "www.arbeitnow.com": "arbeitnow",
    "www.arbeitnow.co.uk": "arbeitnow-uk",
    "weworkremotely.com": "wwr",
    "remotive.com": "remotive",
    "remoteok.com": "remoteok",
    "remotejobs.org": "remotejobs",
}
LICENCE_HOST = "api.gumroad.com"
AI_ADDRESS = ("127.0.0.1", 11434)
WORLDWIDE = {"worldwide", "anywhere in the world", "remote"}
ARBEITNOW_PAGE_SIZE = 3


def postings(board, host):
    """The postings one board lists, each with the board's own link unless it names a fixed one."""
    now = datetime.now(timezone.utc).replace(microsecond=0)
    with open(os.path.join(HERE, "postings.json"), encoding="utf-8") as f:
        items = json.load(f)
    return [dict(p, id=n, date=now - timedelta(days=p["ageDays"]), link=p.get("url") or f"https://{host}/jobs/{p['key']}")
            for n, p in enumerate(items, 1) if board in p.get("boards", [board])]


def matches(posting, query):
    """Every word of the query must appear in the posting's text, ignoring case."""
    text = " ".join([posting["title"], posting["company"], posting["description"], posting["category"], *posting["tags"]]).lower()
    return all(word in text for word in (query or "").lower().split())


def himalayas(jobs, path, arg, host):
    def item(p):
        restricted = [] if p["location"].lower() in WORLDWIDE else [{"name": p["location"]}]
        return {"guid": f"himalayas-{p['id']}", "title": p["title"], "companyName": p["company"], "categories": [p["category"]],
                "parentCategories": [], "locationRestrictions": restricted, "description": p["description"],
                "applicationLink": p["link"], "pubDate": int(p["date"].timestamp())}
    if path == "/jobs/api/search":
        page = int(arg("page", "1"))
        found = [p for p in jobs if matches(p, arg("q"))]
        return {"jobs": [item(p) for p in found[(page - 1) * 20:page * 20]]}
    if path == "/jobs/api":
        offset, limit = int(arg("offset", "0")), int(arg("limit", "20"))
        return {"jobs": [item(p) for p in jobs[offset:offset + limit]], "totalCount": len(jobs), "offset": offset, "limit": limit}
    return None


def jobicy(jobs, path, arg, host):
    if path != "/api/v2/remote-jobs":
        return None
    found = [p for p in jobs if matches(p, arg("tag"))][:int(arg("count", "50"))]
    return {"jobCount": len(found), "jobs": [
        {"id": p["id"], "url": p["link"], "jobTitle": p["title"], "companyName": p["company"], "jobIndustry": [p["category"]],
         "jobType": [p["type"]] if p["type"] else [], "jobGeo": p["location"], "jobDescription": p["description"],
         "pubDate": p["date"].strftime("%Y-%m-%d %H:%M:%S")} for p in found]}


def arbeitnow(jobs, path, arg, host):
    if path != "/api/job-board-api":
        return None
    page = int(arg("page", "1"))
    start = (page - 1) * ARBEITNOW_PAGE_SIZE
    more = start + ARBEITNOW_PAGE_SIZE < len(jobs)
    return {"data": [
        {"slug": p["key"], "company_name": p["company"], "title": p["title"], "description": p["description"], "remote": p.get("remote", True),
         "url": p["link"], "tags": p["tags"], "job_types": [p["type"]] if p["type"] else [], "location": p["location"],
         "created_at": int(p["date"].timestamp())} for p in jobs[start:start + ARBEITNOW_PAGE_SIZE]],
        "links": {"next": f"https://{host}/api/job-board-api?page={page + 1}" if more else None}}


def wwr(jobs, path, arg, host):
    if path != "/remote-jobs.rss":
        return None
    items = "".join(
        f"<item><title>{escape(p['company'])}: {escape(p['title'])}</title><region>{escape(p['location'])}</region>"
        f"<category>{escape(p['category'])}</category><description>{escape(p['description'])}</description>"
        f"<pubDate>{format_datetime(p['date'])}</pubDate><guid>{escape(p['link'])}</guid><link>{escape(p['link'])}</link></item>"
        for p in jobs)
    return '<?xml version="1.0" encoding="UTF-8"?><rss version="2.0"><channel><title>Remote jobs</title>' + items + "</channel></rss>"


def remotive(jobs, path, arg, host):
    if path != "/api/remote-jobs":
        return None
    found = [p for p in jobs if matches(p, arg("search"))]
    return {"job-count": len(found), "jobs": [
        {"id": p["id"], "url": p["link"], "title": p["title"], "company_name": p["company"], "category": p["category"],
         "job_type": p["type"], "publication_date": p["date"].strftime("%Y-%m-%dT%H:%M:%S"),
         "candidate_required_location": p["location"], "salary": p["salary"], "description": p["description"]} for p in found]}


def remoteok(jobs, path, arg, host):
    if path != "/api":
        return None
    return [{"last_updated": int(datetime.now(timezone.utc).timestamp()), "legal": "Stand-in feed."}] + [
        {"slug": p["key"], "id": str(p["id"]), "date": p["date"].isoformat(), "company": p["company"], "position": p["title"],
         "tags": p["tags"], "description": p["description"], "location": p["location"], "apply_url": p["link"],
         "url": f"https://{host}/remote-jobs/{p['key']}"} for p in jobs]


def remotejobs(jobs, path, arg, host):
    if path != "/api/v1/jobs":
        return None
    offset, limit = int(arg("offset", "0")), int(arg("limit", "20"))
    found = [p for p in jobs if matches(p, arg("q"))]
    return {"data": [
        {"id": p["id"], "title": p["title"], "description": p["description"], "company": {"name": p["company"]},
         "category": {"name": p["category"], "slug": p["category"].lower().replace(" ", "-")}, "location": p["location"],
         "type": p["type"], "salary_text": p["salary"], "posted_at": p["date"].isoformat(), "url": f"https://{host}/jobs/{p['key']}",
         "apply_url": p["link"]} for p in found[offset:offset + limit]],
        "pagination": {"total": len(found), "limit": limit, "offset": offset}}


BOARDS = {"himalayas": himalayas, "jobicy": jobicy, "arbeitnow": arbeitnow, "arbeitnow-uk": arbeitnow, "wwr": wwr,
          "remotive": remotive, "remoteok": remoteok, "remotejobs": remotejobs}


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        # A client that drops a kept-alive connection is no error.
        if not isinstance(sys.exc_info()[1], (ConnectionError, ssl.SSLError)):
            super().handle_error(request, client_address)


class Handler(BaseHTTPRequestHandler):
    """Serves the job boards and the licence server by Host and path."""
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body):
        data = (body if isinstance(body, str) else json.dumps(body)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/rss+xml" if isinstance(body, str) else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
            return data
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0].lower()
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        board = BOARD_HOSTS.get(host)
        body = board and BOARDS[board](postings(board, host), url.path, lambda name, default="": query.get(name, [default])[0], host)
        self.reply(200, body) if body is not None else self.reply(404, {"error": "not found"})

    def do_POST(self):
        self.read_body()
        host = self.headers.get("Host", "").split(":")[0].lower()
        if host == LICENCE_HOST and urlsplit(self.path).path == "/v2/licenses/verify":
            # The licence server always refuses.
            self.reply(404, {"success": False, "message": "That license does not exist for the provided product."})
        else:
            self.reply(404, {"error": "not found"})


class ProxyHandler(Handler):
    """Answers CONNECT by ending TLS itself and serving the requests inside."""

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        Handler(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)


class AiHandler(Handler):
    """A plain stand-in for a language model: it echoes the prompt as its answer."""

    def do_POST(self):
        request = json.loads(self.read_body() or b"{}")
        if urlsplit(self.path).path != "/api/generate":
            return self.reply(404, {"error": "not found"})
        self.reply(200, {"model": request.get("model"), "response": request.get("prompt", ""), "done": True})


def make_certificates(folder):
    """A throwaway CA and one server certificate for every host the code calls."""
    def openssl(*args):
        subprocess.run(["openssl", *args], cwd=folder, check=True, capture_output=True)
    with open(os.path.join(folder, "server.ext"), "w") as f:
        f.write("basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n"
                "subjectAltName=" + ",".join(f"DNS:{h}" for h in [*BOARD_HOSTS, LICENCE_HOST]) + "\n")
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ca.key", "-out", "ca.pem", "-days", "2",
            "-subj", "/CN=Stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", "server.key", "-out", "server.csr", "-subj", "/CN=stand-ins")
    openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial", "-days", "2",
            "-extfile", "server.ext", "-out", "server.pem")
    return [os.path.join(folder, name) for name in ("ca.pem", "server.pem", "server.key")]


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: python3 stubs/standins.py COMMAND [ARGS...]")
    with tempfile.TemporaryDirectory() as folder:
        ca, cert, key = make_certificates(folder)
        proxy = Server(("127.0.0.1", 0), ProxyHandler)
        proxy.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        proxy.tls.load_cert_chain(cert, key)
        ai = Server(AI_ADDRESS, AiHandler)
        for server in (proxy, ai):
            threading.Thread(target=server.serve_forever, daemon=True).start()
        address = f"http://127.0.0.1:{proxy.server_address[1]}"
        env = dict(os.environ, HTTPS_PROXY=address, https_proxy=address, SSL_CERT_FILE=ca,
                   NO_PROXY="localhost,127.0.0.1", no_proxy="localhost,127.0.0.1")
        try:
            status = subprocess.call(sys.argv[1:], env=env)
        finally:
            for server in (proxy, ai):
                server.shutdown()
                server.server_close()
    sys.exit(status)


if __name__ == "__main__":
    main()
