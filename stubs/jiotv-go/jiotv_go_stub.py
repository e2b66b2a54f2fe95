#!/usr/bin/env python3
"""Stand-in for the local JioTV Go server (jiotv_go), which needs a JioTV
account and JioTV's servers. Development/demo use only; standard library only.

    python3 stubs/jiotv-go/jiotv_go_stub.py --port 5001 \
        --channels stubs/jiotv-go/channels.json \
        --schedule stubs/jiotv-go/schedule.json --media some.mp3

Listens on 127.0.0.1 only. Routes (the ones RensaVel.Server calls):
  GET /channels                -> {"result":[{channel_id, channel_name, channelCategoryName, channelLanguageName}]}
  GET /catchup/{id}?offset=N   -> HTML: live card of the programme on air now, plus one
                                  <a href="/catchup/play/{id}?start=ms&amp;end=ms&amp;showname=..&amp;description=..">
                                  per programme of local day (today - N)
  GET /live/{id}.m3u8?q=...    -> HLS master playlist, two variants -> /render.m3u8?id={id}&v=high|low
  GET /render.m3u8?id=...      -> live-looking media playlist (sliding window, no ENDLIST)
  GET /seg/{n}.ts              -> MPEG-TS segment (n = absolute sequence number, looped over the cut)
Anything else -> 404.

channels.json: [{"channel_id":"143","channel_name":..,"channelCategoryName":..,"channelLanguageName":..}]
schedule.json: {"143":[{"start":"HH:MM","end":"HH:MM","show":..,"description":..}]}  (local time,
repeated every day; an end at or before its start runs past midnight).
The media file is cut ONCE at start-up by ffmpeg into ~6 s TS segments (AAC audio, plus H.264
video if the input has video); every channel plays the same loop, in real time by wall clock.
"""
import argparse
import datetime as dt
import html
import json
import os
import re
import shutil
import signal
import subprocess
import sys
import tempfile
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WINDOW = 6  # segments listed in each media playlist


def cut_segments(ffmpeg, media, seg_seconds, outdir):
    """Cut media into TS segments once; return [(filename, duration_seconds)]."""
    index = os.path.join(outdir, "index.m3u8")
    cmd = [ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", media,
           "-map", "0:v:0?", "-map", "0:a:0",
           "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
           "-force_key_frames", "expr:gte(t,n_forced*%d)" % seg_seconds,
           "-c:a", "aac", "-b:a", "128k", "-ac", "2",
           "-f", "hls", "-hls_time", str(seg_seconds), "-hls_list_size", "0",
           "-hls_segment_filename", os.path.join(outdir, "s%05d.ts"), index]
    subprocess.run(cmd, check=True)
    segs, dur = [], None
    with open(index) as f:
        for line in f:
            line = line.strip()
            if line.startswith("#EXTINF:"):
                dur = float(line[8:].split(",")[0])
            elif line and not line.startswith("#"):
                segs.append((line, dur))
    if len(segs) > 1 and segs[-1][1] < 1.0:
        segs.pop()  # drop a sub-second tail so the loop has no near-empty segment
    if not segs:
        sys.exit("ffmpeg produced no segments from %s" % media)
    return segs


def hhmm(s):
    h, m = s.split(":")
    return dt.time(int(h), int(m))


def day_programmes(schedule, cid, day):
    """Programmes of one local day as (start_ms, end_ms, show, description)."""
    out = []
    for p in schedule.get(cid, []):
        start = dt.datetime.combine(day, hhmm(p["start"]))
        end = dt.datetime.combine(day, hhmm(p["end"]))
        if end <= start:
            end += dt.timedelta(days=1)
        # naive datetimes are local time; .timestamp() converts via the local zone
        out.append((int(start.timestamp() * 1000), int(end.timestamp() * 1000),
                    p.get("show", ""), p.get("description", "")))
    return sorted(out)


def clock(ms):
    t = dt.datetime.fromtimestamp(ms / 1000)
    return "%d:%02d %s" % ((t.hour % 12) or 12, t.minute, "AM" if t.hour < 12 else "PM")


def catchup_html(schedule, channels, cid, offset):
    today = dt.date.today()
    now_ms = int(time.time() * 1000)
    live = None
    for p in day_programmes(schedule, cid, today - dt.timedelta(days=1)) + day_programmes(schedule, cid, today):
        if p[0] <= now_ms < p[1]:
            live = p
    name = html.escape(channels.get(cid, {}).get("channel_name", cid))
    parts = ["<!DOCTYPE html><html><head><title>%s catchup</title></head><body>" % name]
    if live:  # live card first: the parser's alt="..." match must not start in a catchup card
        parts.append('<div class="live-card"><img src="/static/live.png" alt="%s">'
                     '<h2 class="channel">%s</h2><span>%s - %s</span>'
                     '<p class="episode-desc">%s</p><a href="/play/%s?live=true">Watch live</a></div>'
                     % (html.escape(live[2]), name, clock(live[0]), clock(live[1]),
                        html.escape(live[3]), urllib.parse.quote(cid)))
    parts.append("<ul>")
    for s, e, show, desc in day_programmes(schedule, cid, today - dt.timedelta(days=offset)):
        qs = urllib.parse.urlencode({"start": s, "end": e, "showname": show, "description": desc})
        parts.append('<li><a href="/catchup/play/%s?%s">%s</a></li>'
                     % (urllib.parse.quote(cid), html.escape(qs), html.escape(show)))
    parts.append("</ul></body></html>")
    return "\n".join(parts)


class Handler(BaseHTTPRequestHandler):
    server_version = "jiotv-go-stub/1"

    def send(self, code, body, ctype):
        data = body.encode() if isinstance(body, str) else body
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-cache")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        st = self.server.state
        u = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(u.query)
        path = urllib.parse.unquote(u.path)
        if path == "/channels":
            return self.send(200, json.dumps({"result": list(st["channels"].values())}), "application/json")
        m = re.fullmatch(r"/catchup/([^/]+)", path)
        if m:
            try:
                offset = int(q.get("offset", ["0"])[0])
            except ValueError:
                offset = 0
            return self.send(200, catchup_html(st["schedule"], st["channels"], m.group(1), offset),
                             "text/html; charset=utf-8")
        m = re.fullmatch(r"/live/([^/]+)\.m3u8", path)
        if m:
            cid = urllib.parse.quote(m.group(1))
            body = ("#EXTM3U\n#EXT-X-VERSION:3\n"
                    '#EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720\n/render.m3u8?id=%s&v=high\n'
                    '#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\n/render.m3u8?id=%s&v=low\n'
                    % (cid, cid))
            return self.send(200, body, "application/vnd.apple.mpegurl")
        if path == "/render.m3u8":
            return self.send(200, media_playlist(st), "application/vnd.apple.mpegurl")
        m = re.fullmatch(r"/seg/(\d+)\.ts", path)
        if m:
            segs = st["segs"]
            name = segs[int(m.group(1)) % len(segs)][0]
            with open(os.path.join(st["dir"], name), "rb") as f:
                return self.send(200, f.read(), "video/mp2t")
        self.send(404, "not found\n", "text/plain")

    def log_message(self, fmt, *args):
        sys.stderr.write("[jiotv-go-stub] %s\n" % (fmt % args))


def media_playlist(st):
    """Sliding window over the looped segments; the sequence advances with the wall clock."""
    segs = st["segs"]
    n = len(segs)
    loop = sum(d for _, d in segs)
    # pretend the stream started WINDOW segments before start-up so the window is full at once
    elapsed = time.time() - st["t0"] + sum(segs[i % n][1] for i in range(WINDOW))
    loops, rem = divmod(elapsed, loop)
    idx = 0
    while idx < n - 1 and rem >= segs[idx][1]:
        rem -= segs[idx][1]
        idx += 1
    cur = int(loops) * n + idx
    first = max(0, cur - WINDOW + 1)
    target = int(max(d for _, d in segs) + 0.999)
    lines = ["#EXTM3U", "#EXT-X-VERSION:3", "#EXT-X-TARGETDURATION:%d" % target,
             "#EXT-X-MEDIA-SEQUENCE:%d" % first,
             "#EXT-X-DISCONTINUITY-SEQUENCE:%d" % (first // n)]
    for k in range(first, cur + 1):
        if k > first and k % n == 0:
            lines.append("#EXT-X-DISCONTINUITY")  # loop restarts: timestamps jump back
        lines.append("#EXTINF:%.3f," % segs[k % n][1])
        lines.append("/seg/%d.ts" % k)
    return "\n".join(lines) + "\n"


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--port", type=int, default=5001)
    ap.add_argument("--channels", required=True)
    ap.add_argument("--schedule", required=True)
    ap.add_argument("--media", required=True)
    ap.add_argument("--segment-seconds", type=int, default=6)
    ap.add_argument("--ffmpeg", default=shutil.which("ffmpeg") or "/usr/bin/ffmpeg")
    a = ap.parse_args()
    with open(a.channels) as f:
        channels = {str(c["channel_id"]): c for c in json.load(f)}
    with open(a.schedule) as f:
        schedule = {str(k): v for k, v in json.load(f).items()}
    tmp = tempfile.mkdtemp(prefix="jiotv-go-stub-")
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # run the cleanup below on kill
    try:
        segs = cut_segments(a.ffmpeg, a.media, a.segment_seconds, tmp)
        srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
        srv.daemon_threads = True
        srv.state = {"channels": channels, "schedule": schedule, "segs": segs, "dir": tmp, "t0": time.time()}
        print("jiotv-go stub on http://127.0.0.1:%d (%d segments, %.1f s loop)"
              % (a.port, len(segs), sum(d for _, d in segs)), flush=True)
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        shutil.rmtree(tmp, ignore_errors=True)


if __name__ == "__main__":
    main()
