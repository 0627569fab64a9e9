#!/usr/bin/env python3
"""Stand-in for the download server update.example: serves the folder named by the first argument
on 127.0.0.1 at the port named by the second. Reached through http_proxy, so the path is taken from the request's whole URL."""
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), functools.partial(Handler, directory=sys.argv[1])).serve_forever()
