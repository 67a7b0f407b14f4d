#!/usr/bin/env python3
# Stand-in for the nordatia.example website: serves the files of one folder over HTTPS on port 443,
# with a real 404 for a missing file. Usage: website.py FOLDER CERT KEY
import functools, http.server, ssl, sys

folder, cert, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
