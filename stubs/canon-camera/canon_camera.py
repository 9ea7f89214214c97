#!/usr/bin/env python3
"""Stand-in Canon camera for runs and tests: a plain CCAPI (ver100) HTTP server on 127.0.0.1.

It answers the paths the program's CanonCcapiService calls: device information, battery,
the iso/av/tv/wb settings (GET value+ability, PUT value), live view (frames from ffmpeg's moving
test pattern), the shutter button (renders a new JPEG), the movie button (renders a clip of the
recorded length), event polling, and the contents it made. Needs Debian's ffmpeg.

    python3 stubs/canon-camera/canon_camera.py [PORT]      (default 8080)
"""
import json
import subprocess
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "/ccapi/ver100/"
FFMPEG = "/usr/bin/ffmpeg"
lock = threading.Lock()
state = {
    "settings": {
        "iso": {"value": "auto", "ability": ["auto", "100", "200", "400", "800", "1600", "3200", "6400"]},
        "av": {"value": "f4.0", "ability": ["f2.8", "f4.0", "f5.6", "f8.0", "f11", "f16"]},
        "tv": {"value": "1/125", "ability": ["1/30", "1/60", "1/125", "1/250", "1/500", "1/1000"]},
        "wb": {"value": "auto", "ability": ["auto", "daylight", "shade", "cloudy", "tungsten", "whitefluorescent"]},
    },
    "battery": 100,
    "liveview": False,
    "recording_since": None,
    "contents": {},      # name -> bytes
    "events": {},        # pending event-polling payload
    "counter": 0,
}


def render(args):
    return subprocess.run([FFMPEG, "-hide_banner", "-loglevel", "error", *args],
                          capture_output=True, check=True).stdout


def split_jpegs(data):
    frames, start = [], data.find(b"\xff\xd8")
    while start >= 0:
        end = data.find(b"\xff\xd9", start + 2)
        if end < 0:
            break
        frames.append(data[start:end + 2])
        start = data.find(b"\xff\xd8", end + 2)
    return frames


LIVE = split_jpegs(render(["-f", "lavfi", "-i", "testsrc2=size=640x424:rate=10", "-frames:v", "30",
                           "-f", "mjpeg", "-q:v", "5", "pipe:1"]))


def new_content(prefix, ext, args):
    with lock:
        state["counter"] += 1
        n = state["counter"]
    name = f"{prefix}_{n:04d}.{ext}"
    data = render(args)
    with lock:
        state["contents"][name] = data
        state["events"].setdefault("addedcontents", []).append(f"{API}contents/sd/100CANON/{name}")
        state["battery"] = max(1, state["battery"] - 1)
        state["events"]["battery"] = {"level": str(state["battery"])}
    return name


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as a camera's server answers

    def log_message(self, *a):
        pass

    def send(self, code, body=b"", ctype="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(n) or b"{}")

    def do_GET(self):
        p = self.path.split("?")[0]
        if not p.startswith(API):
            return self.send(404, {"message": "Not found"})
        p = p[len(API):]
        if p == "deviceinformation":
            return self.send(200, {"manufacturer": "Canon Inc.", "productname": "Stand-in EOS",
                                   "serialnumber": "000000000001", "firmwareversion": "1.0.0"})
        if p == "devicestatus/battery":
            with lock:
                return self.send(200, {"name": "LP-E6NH", "kind": "battery", "level": str(state["battery"])})
        if p.startswith("shooting/settings/"):
            key = p.rsplit("/", 1)[1]
            with lock:
                s = state["settings"].get(key)
            return self.send(200, s) if s else self.send(404, {"message": "Not found"})
        if p == "shooting/liveview/flip":
            if not state["liveview"]:
                return self.send(503, {"message": "Live view not started"})
            return self.send(200, LIVE[int(time.time() * 10) % len(LIVE)], "image/jpeg")
        if p == "event/polling":
            with lock:
                ev, state["events"] = state["events"], {}
            return self.send(200, ev)
        if p.startswith("contents/sd/100CANON/"):
            with lock:
                data = state["contents"].get(p.rsplit("/", 1)[1])
            return self.send(200, data, "application/octet-stream") if data else self.send(404, {"message": "Not found"})
        self.send(404, {"message": "Not found"})

    def do_PUT(self):
        p = self.path[len(API):] if self.path.startswith(API) else ""
        if p.startswith("shooting/settings/"):
            key = p.rsplit("/", 1)[1]
            value = self.body().get("value")
            with lock:
                s = state["settings"].get(key)
                if not s:
                    return self.send(404, {"message": "Not found"})
                if value not in s["ability"]:
                    return self.send(400, {"message": "Invalid parameter"})
                s["value"] = value
                state["events"][key] = dict(s)
            return self.send(200, {"value": value})
        self.send(404, {"message": "Not found"})

    def do_POST(self):
        p = self.path[len(API):] if self.path.startswith(API) else ""
        b = self.body()
        if p == "shooting/liveview":
            state["liveview"] = b.get("liveviewsize", "off") != "off"
            return self.send(200, {})
        if p == "shooting/control/shutterbutton":
            with lock:
                seek = state["counter"]
            new_content("IMG", "JPG", ["-f", "lavfi", "-i", "testsrc2=size=1920x1280:rate=1", "-ss", str(seek),
                                       "-frames:v", "1", "-f", "mjpeg", "-q:v", "3", "pipe:1"])
            return self.send(200, {})
        if p == "shooting/control/recbutton":
            action = b.get("action")
            if action == "start":
                if state["recording_since"] is not None:
                    return self.send(503, {"message": "Already started"})
                state["recording_since"] = time.time()
                return self.send(200, {})
            if action == "stop":
                since, state["recording_since"] = state["recording_since"], None
                if since is None:
                    return self.send(503, {"message": "Not started"})
                secs = f"{min(max(time.time() - since, 1), 10):.1f}"
                new_content("MVI", "MP4", ["-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=25", "-t", secs,
                                           "-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "frag_keyframe+empty_moov",
                                           "-f", "mp4", "pipe:1"])
                return self.send(200, {})
            return self.send(400, {"message": "Invalid parameter"})
        self.send(404, {"message": "Not found"})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"Stand-in Canon camera on http://127.0.0.1:{port}{API}", flush=True)
    server.serve_forever()
