#!/usr/bin/env python3
"""Stand-in for the Pilot web service used for runs and tests.

A plain in-memory HTTP server on 127.0.0.1 that answers the calls of
src/Services/PilotApiClient.cs and PilotFacesApi.cs. Nothing is persisted:
everything it is sent lives until the process ends.

    python3 stubs/pilot-server/pilot_server.py --port 8765 --token pilot-test-token

then run the program with FTX_PILOT_URL=http://127.0.0.1:8765/ and sign in by
passing  jalravex-port://auth?token=pilot-test-token&user_name=Tester  as its
argument. Requests under /api/ without a token it knows get 401.

Test-only calls (no token): GET /_admin/state (uploads, collections, persons),
POST /_admin/faces {"active": true|false} (the paid Facial Recognition
Package), POST /_admin/templates {company_id, id, name, fields, keyword_mode},
POST /_admin/tokens {"token": "..."} (another known token).

C2PA enrolment signs the CSR with a test CA the server makes at start (with
the openssl command); that CA is not the one the client trusts.
"""
import argparse
import base64
import colorsys
import datetime
import hashlib
import json
import os
import re
import struct
import subprocess
import sys
import tempfile
import threading
import uuid
from email import policy
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse


# ---- JPEG bytes ------------------------------------------------------------
# A baseline JPEG made of flat 8x8 blocks: each block carries only its DC
# coefficient, so one small Huffman table per class is enough.

def make_jpeg(width, height, color_at):
    """width/height: multiples of 8; color_at(x, y) -> (r, g, b) 0..255."""
    out = bytearray(b"\xff\xd8")

    def seg(marker, payload):
        out.extend(b"\xff" + bytes([marker]) + struct.pack(">H", len(payload) + 2) + payload)

    seg(0xE0, b"JFIF\x00\x01\x01\x00\x00\x01\x00\x01\x00\x00")
    seg(0xDB, bytes([0]) + bytes([1] * 64))  # quantisation table 0: all ones
    seg(0xC0, struct.pack(">BHHB", 8, height, width, 3) + bytes([1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0]))
    counts = [0] * 16
    counts[3] = 12  # DC: categories 0..11, 4-bit codes 0000..1011
    seg(0xC4, bytes([0x00]) + bytes(counts) + bytes(range(12)))
    counts = [0] * 16
    counts[0] = 1  # AC: only end-of-block, code "0"
    seg(0xC4, bytes([0x10]) + bytes(counts) + bytes([0]))
    seg(0xDA, bytes([3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0]))

    data = bytearray()
    acc, nbits = 0, 0

    def put(value, length):
        nonlocal acc, nbits
        acc = (acc << length) | value
        nbits += length
        while nbits >= 8:
            nbits -= 8
            byte = (acc >> nbits) & 0xFF
            data.append(byte)
            if byte == 0xFF:
                data.append(0)
        acc &= (1 << nbits) - 1

    prev = [0, 0, 0]
    for by in range(height // 8):
        for bx in range(width // 8):
            r, g, b = color_at(bx * 8 + 4, by * 8 + 4)
            ycc = (0.299 * r + 0.587 * g + 0.114 * b,
                   128 - 0.168736 * r - 0.331264 * g + 0.5 * b,
                   128 + 0.5 * r - 0.418688 * g - 0.081312 * b)
            for c in range(3):
                dc = int(round(8 * (ycc[c] - 128)))
                dc = max(-1024, min(1016, dc))
                diff = dc - prev[c]
                prev[c] = dc
                cat = abs(diff).bit_length()
                put(cat, 4)
                if cat:
                    put(diff if diff > 0 else diff + (1 << cat) - 1, cat)
                put(0, 1)  # EOB
    if nbits:
        put((1 << (8 - nbits)) - 1, 8 - nbits)
    out.extend(data)
    out.extend(b"\xff\xd9")
    return bytes(out)


def picture(seed, width, height):
    hue0 = (seed * 0.137) % 1.0

    def color_at(x, y):
        dx, dy = x / width - 0.5, y / height - 0.5
        ring = 0.25 if dx * dx + dy * dy < 0.06 else 0.0
        r, g, b = colorsys.hsv_to_rgb((hue0 + 0.2 * x / width + ring) % 1.0, 0.35 + 0.5 * y / height, 0.95)
        return int(r * 255), int(g * 255), int(b * 255)

    return make_jpeg(width, height, color_at)


# ---- state -----------------------------------------------------------------

class Store:
    def __init__(self, user_name, token):
        self.lock = threading.Lock()
        self.tokens = {token}
        self.display_name = user_name
        self.companies = [
            {"id": 1, "name": "Demo Newsroom", "role": "admin"},
            {"id": 2, "name": "Second Agency", "role": "user"},
        ]
        self.collections = []   # {id, company_id, name, type, key}
        self.uploads = []       # {id, company_id, collection_id, routing, filename, fields, size, sha256, key}
        self.media = {}         # key -> (bytes, content type)
        self.templates = {
            1: [{"id": 101, "name": "Newsroom Default", "keyword_mode": "merge",
                 "fields": {"iptcByline": user_name, "credit": "Demo Newsroom", "copyright": "(c) Demo Newsroom",
                            "city": "Berlin", "country": "Germany", "keywords": "news, press"}}],
            2: [{"id": 201, "name": "Agency Wire", "keyword_mode": "replace",
                 "fields": {"source": "Second Agency", "instructions": "No archive", "rating": "5"}}],
        }
        self.faces_active = False
        self.persons = []       # {id, site_id, name, type, crops: set of sha256}
        self.next_id = 1000
        # Seeded DAM: catalogs of stories with generated pictures.
        self.catalogs = []      # {id, company_id, name}
        self.stories = []       # {id, catalog_id, name, date, assets: [asset ids]}
        self.assets = {}        # id -> {id, filename, width, height, created, thumb, original, caption}
        seed = 0
        for cid, cname, stories in [
            (1, "Sports", [("Match Day", 6), ("Training Camp", 4), ("Press Conference", 3)]),
            (1, "Culture", [("Gallery Opening", 5)]),
            (2, "Wire", [("Morning Desk", 2)]),
        ]:
            cat = {"id": self.new_id(), "company_id": cid, "name": cname}
            self.catalogs.append(cat)
            for day, (sname, n) in enumerate(stories):
                story = {"id": self.new_id(), "catalog_id": cat["id"], "name": sname,
                         "date": (datetime.date(2026, 11, 1) + datetime.timedelta(days=day)).isoformat(), "assets": []}
                for i in range(n):
                    seed += 1
                    aid = self.new_id()
                    self.assets[aid] = {"id": aid, "filename": f"{sname.replace(' ', '_')}_{i + 1:03d}.jpg",
                                        "width": 1536, "height": 1024, "seed": seed,
                                        "created": f"{story['date']}T10:{i:02d}:00Z",
                                        "caption": f"{sname}, picture {i + 1}"}
                    story["assets"].append(aid)
                self.stories.append(story)

    def new_id(self):
        self.next_id += 1
        return self.next_id

    def sites(self):
        return [{"id": 10 + c["id"], "company_id": c["id"], "name": c["name"] + " DAM"} for c in self.companies]


# ---- HTTP --------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    store: Store = None
    base = ""
    ca_dir = ""
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("[pilot-stub] " + (fmt % args) + "\n")

    # -- helpers
    def reply(self, status, obj=None, body=None, ctype="application/json"):
        if body is None:
            body = b"" if obj is None else json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, message):
        self.reply(status, {"error": message})

    def body(self):
        # Read once, so every answer leaves the connection ready for the next request.
        if getattr(self, "_raw", None) is None:
            if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
                parts = []
                while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                    parts.append(self.rfile.read(size))
                    self.rfile.readline()
                self.rfile.readline()
                self._raw = b"".join(parts)
            else:
                n = int(self.headers.get("Content-Length") or 0)
                self._raw = self.rfile.read(n) if n else b""
        return self._raw

    def json_body(self):
        raw = self.body()
        return json.loads(raw) if raw else {}

    def authorised(self):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:] if auth.startswith("Bearer ") else None
        with self.store.lock:
            return token if token in self.store.tokens else None

    def media_url(self, key):
        return f"{self.base}/media/{key}"

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        path = urlparse(self.path).path
        self._raw = None
        self.body()
        try:
            if path.startswith("/media/"):
                return self.serve_media(path[len("/media/"):])
            if path.startswith("/_admin/"):
                return self.admin(method, path[len("/_admin/"):])
            if not path.startswith("/api/"):
                return self.error(404, "not found")
            token = self.authorised()
            if token is None:
                self.body()
                return self.error(401, "Unknown or expired token")
            self.api(method, path[len("/api/"):], token)
        except Exception as ex:  # report, keep serving
            self.error(500, f"{type(ex).__name__}: {ex}")

    def api(self, method, path, token):
        s = self.store
        m = None

        def match(pattern):
            nonlocal m
            m = re.fullmatch(pattern, path)
            return m is not None

        if method == "GET" and path == "me":
            return self.reply(200, {"display_name": s.display_name, "companies": s.companies})
        if method == "POST" and path == "logout":
            self.body()
            with s.lock:
                s.tokens.discard(token)
            return self.reply(200, {"ok": True})
        if match(r"companies/(\d+)/collections"):
            cid = int(m.group(1))
            if not any(c["id"] == cid for c in s.companies):
                return self.error(404, "No such company")
            if method == "GET":
                with s.lock:
                    out = [{"id": c["id"], "name": c["name"],
                            "item_count": sum(1 for u in s.uploads if u["collection_id"] == c["id"])}
                           for c in s.collections if c["company_id"] == cid]
                return self.reply(200, out)
            req = self.json_body()
            name = (req.get("name") or "").strip()
            if not name:
                return self.error(400, "A gallery needs a name")
            with s.lock:
                col = {"id": s.new_id(), "company_id": cid, "name": name, "type": req.get("type") or "gallery",
                       "key": uuid.uuid4().hex}
                s.collections.append(col)
            return self.reply(200, {"id": col["id"], "share_url": f"{self.base}/share/{col['key']}"})
        if method == "POST" and path == "assets":
            return self.upload()
        if method == "GET" and match(r"companies/(\d+)/templates"):
            return self.reply(200, s.templates.get(int(m.group(1)), []))
        if method == "GET" and match(r"companies/(\d+)/catalogs"):
            cid = int(m.group(1))
            out = [{"id": c["id"], "name": c["name"],
                    "story_count": sum(1 for st in s.stories if st["catalog_id"] == c["id"])}
                   for c in s.catalogs if c["company_id"] == cid]
            return self.reply(200, out)
        if method == "GET" and match(r"catalogs/(\d+)/stories"):
            cat = int(m.group(1))
            out = []
            for st in s.stories:
                if st["catalog_id"] != cat:
                    continue
                cover = st["assets"][0] if st["assets"] else None
                out.append({"id": st["id"], "name": st["name"], "asset_count": len(st["assets"]), "date": st["date"],
                            "cover_thumb_url": self.media_url(f"thumb-{cover}") if cover else None})
            return self.reply(200, out)
        if method == "GET" and match(r"stories/(\d+)/assets"):
            sid = int(m.group(1))
            story = next((st for st in s.stories if st["id"] == sid), None)
            if story is None:
                return self.error(404, "No such story")
            out = []
            for aid in story["assets"]:
                a = s.assets[aid]
                out.append({"id": aid, "filename": a["filename"], "file_size": len(self.asset_bytes(aid, False)),
                            "width": a["width"], "height": a["height"], "created": a["created"],
                            "thumb_url": self.media_url(f"thumb-{aid}"),
                            "original_url": self.media_url(f"original-{aid}"), "caption": a["caption"]})
            return self.reply(200, out)
        if method == "POST" and path == "c2pa/enroll":
            return self.enroll(self.json_body())
        if method == "GET" and path == "faces/sites":
            return self.reply(200, s.sites())
        if method == "POST" and match(r"faces/sites/(\d+)/(identify|persons)"):
            req = self.json_body()
            site = int(m.group(1))
            if not any(x["id"] == site for x in s.sites()):
                return self.error(404, "No such DAM site")
            if not s.faces_active:
                return self.error(402, "Facial Recognition Package is not active for this company")
            return self.identify(site, req) if m.group(2) == "identify" else self.upsert_person(site, req)
        self.body()
        return self.error(404, f"Unknown call {method} /api/{path}")

    def asset_bytes(self, aid, thumb):
        key = ("thumb-" if thumb else "original-") + str(aid)
        with self.store.lock:
            if key not in self.store.media:
                a = self.store.assets[aid]
                w, h = (384, 256) if thumb else (a["width"], a["height"])
                self.store.media[key] = (picture(a["seed"], w, h), "image/jpeg")
            return self.store.media[key][0]

    def serve_media(self, key):
        mm = re.fullmatch(r"(thumb|original)-(\d+)", key)
        if mm and int(mm.group(2)) in self.store.assets:
            self.asset_bytes(int(mm.group(2)), mm.group(1) == "thumb")
        with self.store.lock:
            item = self.store.media.get(key)
        if item is None:
            return self.error(404, "No such file")
        self.reply(200, body=item[0], ctype=item[1])

    def upload(self):
        ctype = self.headers.get("Content-Type") or ""
        if not ctype.startswith("multipart/form-data"):
            self.body()
            return self.error(400, "Expected multipart/form-data")
        raw = self.body()
        msg = BytesParser(policy=policy.HTTP).parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + raw)
        fields, file_bytes, file_name = {}, None, None
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            payload = part.get_payload(decode=True) or b""
            if name == "file":
                file_bytes, file_name = payload, part.get_filename()
            elif name:
                fields[name] = payload.decode("utf-8")
        if not file_bytes:
            return self.error(400, "No file in upload")
        s = self.store
        company = int(fields.pop("company_id")) if "company_id" in fields else None
        collection = int(fields.pop("collection_id")) if "collection_id" in fields else None
        with s.lock:
            col = next((c for c in s.collections if c["id"] == collection), None)
            if collection is not None and col is None:
                return self.error(404, "No such gallery")
            key = uuid.uuid4().hex
            s.media[key] = (file_bytes, "application/octet-stream")
            up = {"id": s.new_id(), "company_id": company, "collection_id": collection,
                  "routing": fields.pop("routing", None), "filename": fields.pop("filename", file_name),
                  "fields": fields, "size": len(file_bytes), "sha256": hashlib.sha256(file_bytes).hexdigest(),
                  "url": self.media_url(key)}
            s.uploads.append(up)
        self.reply(200, {"id": up["id"], "share_url": f"{self.base}/share/{col['key']}" if col else None})

    def enroll(self, req):
        csr = req.get("csr_pem") or ""
        if "CERTIFICATE REQUEST" not in csr:
            return self.error(400, "csr_pem is not a PEM certificate request")
        with tempfile.TemporaryDirectory() as tmp:
            csr_path, cert_path = os.path.join(tmp, "req.csr"), os.path.join(tmp, "cert.pem")
            with open(csr_path, "w") as f:
                f.write(csr)
            with self.store.lock:
                run = subprocess.run(["openssl", "x509", "-req", "-in", csr_path, "-CA",
                                      os.path.join(self.ca_dir, "ca.pem"), "-CAkey", os.path.join(self.ca_dir, "ca.key"),
                                      "-CAcreateserial", "-CAserial", os.path.join(self.ca_dir, "ca.srl"),
                                      "-days", "365", "-sha256", "-out", cert_path], capture_output=True, text=True)
            if run.returncode != 0:
                return self.error(400, "CSR refused: " + run.stderr.strip())
            info = subprocess.run(["openssl", "x509", "-in", cert_path, "-noout", "-serial", "-enddate"],
                                  capture_output=True, text=True).stdout
            with open(cert_path) as f:
                cert = f.read()
        serial = re.search(r"serial=(\w+)", info).group(1)
        end = re.search(r"notAfter=(.+)", info).group(1).strip()
        expires = datetime.datetime.strptime(end, "%b %d %H:%M:%S %Y %Z").strftime("%Y-%m-%dT%H:%M:%SZ")
        with open(os.path.join(self.ca_dir, "ca.pem")) as f:
            chain = cert + f.read()
        self.reply(200, {"certificate_pem": chain, "serial_number": serial, "expires_at": expires})

    def identify(self, site, req):
        s = self.store
        results, local = [], 0
        with s.lock:
            persons = [p for p in s.persons if p["site_id"] == site]
            for face in req.get("faces") or []:
                digest = hashlib.sha256(base64.b64decode(face.get("crop") or "")).hexdigest()
                hit = next((p for p in persons if digest in p["crops"]), None)
                if hit:
                    local += 1
                    results.append({"cluster_id": face.get("cluster_id"), "candidates": [],
                                    "match": {"name": hit["name"], "person_id": hit["id"], "source": "local",
                                              "confidence": 1.0}})
                else:
                    results.append({"cluster_id": face.get("cluster_id"), "match": None, "candidates": []})
        self.reply(200, {"results": results,
                         "stats": {"matches_local": local, "matches_aws": 0, "aws_cost_estimate_usd": 0.0}})

    def upsert_person(self, site, req):
        s = self.store
        name = (req.get("name") or "").strip()
        if not name:
            return self.error(400, "A person needs a name")
        digest = hashlib.sha256(base64.b64decode(req.get("crop") or "")).hexdigest()
        with s.lock:
            wrong = req.get("wrong_person_id")
            for p in s.persons:
                if wrong is not None and p["id"] == wrong:
                    p["crops"].discard(digest)
            person = next((p for p in s.persons if p["site_id"] == site and p["name"] == name), None)
            if person is None:
                person = {"id": s.new_id(), "site_id": site, "name": name, "type": req.get("type"), "crops": set()}
                s.persons.append(person)
            person["crops"].add(digest)
        self.reply(200, {"person_id": person["id"]})

    def admin(self, method, path):
        s = self.store
        if method == "GET" and path == "state":
            with s.lock:
                state = {"uploads": s.uploads, "collections": s.collections, "faces_active": s.faces_active,
                         "persons": [{**p, "crops": len(p["crops"])} for p in s.persons]}
            return self.reply(200, state)
        req = self.json_body() if method == "POST" else {}
        with s.lock:
            if path == "faces":
                s.faces_active = bool(req.get("active"))
                return self.reply(200, {"faces_active": s.faces_active})
            if path == "templates":
                lst = s.templates.setdefault(int(req["company_id"]), [])
                lst[:] = [t for t in lst if t["id"] != req["id"]]
                lst.append({k: req.get(k) for k in ("id", "name", "fields", "keyword_mode")})
                return self.reply(200, {"ok": True})
            if path == "tokens":
                s.tokens.add(req["token"])
                return self.reply(200, {"ok": True})
        return self.error(404, "Unknown admin call")


def make_ca(directory):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes",
                    "-keyout", os.path.join(directory, "ca.key"), "-out", os.path.join(directory, "ca.pem"),
                    "-days", "30", "-subj", "/CN=Pilot Stand-in Test CA/O=Pilot stand-in"],
                   check=True, capture_output=True)


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8765, help="0 picks a free port")
    ap.add_argument("--token", default="pilot-test-token", help="the token a sign-in link carries")
    ap.add_argument("--user", default="Pilot Tester", help="display name of the signed-in user")
    args = ap.parse_args()

    ca_dir = tempfile.mkdtemp(prefix="pilot-stub-ca-")
    make_ca(ca_dir)
    Handler.store = Store(args.user, args.token)
    Handler.ca_dir = ca_dir
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    Handler.base = f"http://127.0.0.1:{server.server_address[1]}"
    print(f"pilot stand-in listening on {Handler.base}/ (token {args.token})", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
