"""Shared by the cloudflared and ngrok stand-ins: a real HTTP forwarder on 127.0.0.1 that relays
every request to the local origin (for a named tunnel, the origin of the ingress rule its Host
names), the way the tunnel's edge would, adding the visitor headers the real tunnels add
(Cf-Connecting-Ip, X-Forwarded-For). The Cloudflare API stand-in reuses its request-body reader."""
import http.client
import http.server
import signal
import sys
import threading
import urllib.parse

HOP = {"connection", "keep-alive", "transfer-encoding", "te", "upgrade", "proxy-connection", "host"}


def serve(origin, host_header, extra_headers, routes=None):
    """Starts forwarding to `origin`; returns the address it listens on. `routes` (hostname ->
    (origin, Host header)) sends the hostnames it lists to their own origins, as a named tunnel's
    ingress rules do; an origin `http_status:CODE` answers with that status instead."""

    class Relay(http.server.BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def relay(self):
            body = read_body(self) or None
            asked = self.headers.get("Host", "").split(":")[0].lower()
            service, header = (routes or {}).get(asked, (origin, host_header))
            if service.startswith("http_status:"):
                self.send_error(int(service.split(":")[1]))
                return
            target = urllib.parse.urlsplit(service)
            headers = {k: v for k, v in self.headers.items() if k.lower() not in HOP}
            headers["Host"] = header or self.headers.get("Host") or target.netloc
            headers.update(extra_headers)
            conn = http.client.HTTPConnection(target.hostname, target.port or 80, timeout=30)
            try:
                conn.request(self.command, self.path, body=body, headers=headers)
                answer = conn.getresponse()
                data = answer.read()
            except OSError as error:
                self.send_error(502, "origin unreachable: %s" % error)
                return
            finally:
                conn.close()
            self.send_response(answer.status, answer.reason)
            for key, value in answer.getheaders():
                if key.lower() not in HOP and key.lower() != "content-length":
                    self.send_header(key, value)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(data)

        do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = do_HEAD = do_OPTIONS = relay

        def log_message(self, *args):
            pass

    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Relay)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return "http://127.0.0.1:%d" % server.server_address[1]


def read_body(handler):
    """The request body, whether sent with Content-Length or chunked (as .NET sends JSON)."""
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    body = b""
    while True:
        size = int(handler.rfile.readline().split(b";")[0], 16)
        body += handler.rfile.read(size)
        handler.rfile.readline()
        if size == 0:
            return body


def wait_forever():
    """Runs until killed, as the real tunnels do."""
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    threading.Event().wait()


def option(argv, name):
    """`--name value` or `--name=value`, as both programs accept."""
    for i, arg in enumerate(argv):
        if arg == name and i + 1 < len(argv):
            return argv[i + 1]
        if arg.startswith(name + "="):
            return arg[len(name) + 1:]
    return None
