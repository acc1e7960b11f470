# Stand-in for the update server http://updates.example/: serves the folder stubs/updates on
# 127.0.0.1 at the port given as argument. The updater reaches it as its proxy (http_proxy),
# so each request line holds the full URL; the path part of it names the file.
import functools, http.server, os, sys, time, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        self.path = urllib.parse.urlsplit(self.path).path
        time.sleep(float(os.environ.get("UPDATE_SERVER_DELAY", 0)))
        super().do_GET()


folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "updates")
http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=folder)).serve_forever()
