#!/usr/bin/python3
"""Stands in for the station's network camera, a device that can't be had here.

HTTP: GET <snapshot path> answers with a current JPEG frame of a moving test picture with the time
on it, behind HTTP Digest authentication (401 with a Digest challenge otherwise). With
--snapshot-unsupported it answers as a camera that lacks the endpoint: 403 with an ISAPI XML body
whose subStatusCode is notSupport.
With --tls CERT KEY it serves HTTPS and asks for Basic authentication instead: Mono 6.8's
HttpClientHandler cannot answer a Digest challenge (its digest code fails with "Invalid IL code"),
and the program offers Basic credentials over HTTPS.
RTSP: a live MJPEG stream at rtsp://127.0.0.1:<rtsp-port><rtsp-path>, with Digest authentication
and the same account, served by GStreamer's RTSP server.

Runs under Debian's /usr/bin/python3 (python3-gi, gir1.2-gst-rtsp-server-1.0, gstreamer1.0-plugins-
base and -good):
    /usr/bin/python3 stubs/camera/camera.py --user admin --password cam123 [--http-port 8080]
        [--rtsp-port 8554] [--snapshot-unsupported] [--tls stubs/erp/.cert/localhost.pem stubs/erp/.cert/localhost.key]
"""
import argparse
import base64
import hashlib
import http.server
import os
import re
import ssl
import threading

import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtsp", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtsp, GstRtspServer  # noqa: E402

REALM = "IP Camera"
PICTURE = "videotestsrc is-live=true pattern=ball ! video/x-raw,width={w},height={h},framerate={fps}/1 ! clockoverlay time-format=\"%Y-%m-%d %H:%M:%S\" ! videoconvert ! video/x-raw,format=I420 ! jpegenc"
NOT_SUPPORT = b'<?xml version="1.0" encoding="UTF-8"?>\n<ResponseStatus version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema"><requestURL>{url}</requestURL><statusCode>4</statusCode><statusString>Invalid Operation</statusString><subStatusCode>notSupport</subStatusCode></ResponseStatus>\n'


def md5(text):
    return hashlib.md5(text.encode()).hexdigest()


class Snapshots:
    """The latest frame of a live JPEG pipeline, pulled from its appsink."""

    def __init__(self):
        self.pipeline = Gst.parse_launch(PICTURE.format(w=1280, h=720, fps=5) + " ! appsink name=sink max-buffers=1 drop=true sync=false")
        self.sink = self.pipeline.get_by_name("sink")
        self.pipeline.set_state(Gst.State.PLAYING)

    def frame(self):
        sample = self.sink.emit("try-pull-sample", 2 * Gst.SECOND)
        if sample is None:
            return None
        buffer = sample.get_buffer()
        return buffer.extract_dup(0, buffer.get_size())


def handler(options, snapshots):
    nonces = set()

    class Camera(http.server.BaseHTTPRequestHandler):
        def authorized(self):
            header = self.headers.get("Authorization", "")
            if options.tls:
                return header == "Basic " + base64.b64encode(f"{options.user}:{options.password}".encode()).decode()
            if not header.startswith("Digest "):
                return False
            fields = dict((k, v1 or v2) for k, v1, v2 in re.findall(r'(\w+)=(?:"([^"]*)"|([^\s,]*))', header[7:]))
            if fields.get("username") != options.user or fields.get("realm") != REALM or fields.get("nonce") not in nonces or fields.get("uri") != self.path:
                return False
            ha1 = md5(f"{options.user}:{REALM}:{options.password}")
            ha2 = md5(f"{self.command}:{fields['uri']}")
            if fields.get("qop"):
                expected = md5(f"{ha1}:{fields['nonce']}:{fields.get('nc', '')}:{fields.get('cnonce', '')}:{fields['qop']}:{ha2}")
            else:
                expected = md5(f"{ha1}:{fields['nonce']}:{ha2}")
            return fields.get("response") == expected

        def answer(self, status, body, content_type, extra=()):
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            for name, value in extra:
                self.send_header(name, value)
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            if not self.authorized():
                nonce = os.urandom(16).hex()
                nonces.add(nonce)
                challenge = f'Basic realm="{REALM}"' if options.tls else f'Digest realm="{REALM}", qop="auth", nonce="{nonce}", opaque="{os.urandom(8).hex()}", algorithm=MD5'
                return self.answer(401, b"Unauthorized", "text/plain", [("WWW-Authenticate", challenge)])
            if self.path.split("?")[0] != options.snapshot_path:
                return self.answer(404, b"Not Found", "text/plain")
            if options.snapshot_unsupported:
                return self.answer(403, NOT_SUPPORT.replace(b"{url}", self.path.encode()), "application/xml")
            jpeg = snapshots.frame()
            if jpeg is None:
                return self.answer(503, b"no frame", "text/plain")
            self.answer(200, jpeg, "image/jpeg", [("Cache-Control", "no-store")])

    return Camera


def rtsp_server(options):
    server = GstRtspServer.RTSPServer()
    server.set_address("127.0.0.1")
    server.set_service(str(options.rtsp_port))
    factory = GstRtspServer.RTSPMediaFactory()
    factory.set_launch("( " + PICTURE.format(w=1280, h=720, fps=10) + " ! rtpjpegpay name=pay0 pt=26 )")
    factory.set_shared(True)
    auth = GstRtspServer.RTSPAuth()
    token = GstRtspServer.RTSPToken.new()
    token.set_string(GstRtspServer.RTSP_TOKEN_MEDIA_FACTORY_ROLE, "camera-user")
    auth.add_digest(options.user, options.password, token)
    auth.set_supported_methods(GstRtsp.RTSPAuthMethod.DIGEST)
    server.set_auth(auth)
    permissions = GstRtspServer.RTSPPermissions()
    permissions.add_permission_for_role("camera-user", GstRtspServer.RTSP_PERM_MEDIA_FACTORY_ACCESS, True)
    permissions.add_permission_for_role("camera-user", GstRtspServer.RTSP_PERM_MEDIA_FACTORY_CONSTRUCT, True)
    factory.set_permissions(permissions)
    server.get_mount_points().add_factory(options.rtsp_path, factory)
    server.attach(None)
    return server


def main():
    parser = argparse.ArgumentParser(description="Camera stand-in: HTTP snapshot and RTSP stream")
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", required=True)
    parser.add_argument("--http-port", type=int, default=8080)
    parser.add_argument("--rtsp-port", type=int, default=8554)
    parser.add_argument("--snapshot-path", default="/ISAPI/Streaming/channels/1/picture")
    parser.add_argument("--rtsp-path", default="/Streaming/Channels/101")
    parser.add_argument("--snapshot-unsupported", action="store_true")
    parser.add_argument("--tls", nargs=2, metavar=("CERT", "KEY"))
    options = parser.parse_args()
    Gst.init(None)
    keep = rtsp_server(options)
    web = http.server.ThreadingHTTPServer(("127.0.0.1", options.http_port), handler(options, Snapshots()))
    if options.tls:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*options.tls)
        web.socket = context.wrap_socket(web.socket, server_side=True)
    threading.Thread(target=web.serve_forever, daemon=True).start()
    print(f"camera stand-in: {'https' if options.tls else 'http'}://127.0.0.1:{options.http_port}{options.snapshot_path}"
          f"{' (notSupport)' if options.snapshot_unsupported else ''}, rtsp://127.0.0.1:{options.rtsp_port}{options.rtsp_path}", flush=True)
    GLib.MainLoop().run()
    del keep


if __name__ == "__main__":
    main()
