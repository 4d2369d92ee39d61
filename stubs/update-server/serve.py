#!/usr/bin/env python3
"""Stand-in for the VELTARA update server, which cannot be had here.

Serves the folder www/ over HTTPS on 127.0.0.1:8443 (PORT overrides it) with a certificate for
localhost and this machine's host name that it makes with openssl and has Mono trust
(cert-sync --user). At start it puts a
placeholder package (zero bytes, not an installer) beside version.json, and sends it in timed
pieces so that the updater's progress bar can be seen moving."""
import functools
import http.server
import os
import secrets
import shutil
import socket
import ssl
import subprocess
import time

HERE = os.path.dirname(os.path.abspath(__file__))
WWW = os.path.join(HERE, "www")
STATE = os.path.join(HERE, "state")
PORT = int(os.environ.get("PORT", "8443"))
PACKAGE = os.path.join(WWW, "VELTARASignServiceSetup.msi")
PACKAGE_SIZE = 2097152  # the Size in www/version.json


def make_certificate():
    os.makedirs(STATE, exist_ok=True)
    cert, key = os.path.join(STATE, "localhost.crt"), os.path.join(STATE, "localhost.key")
    if not os.path.exists(cert):
        # A subject of its own: cert-sync drops a trusted certificate that shares its subject.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                        "-keyout", key, "-out", cert, "-subj", "/CN=localhost/serialNumber=" + secrets.token_hex(8),
                        "-addext", "subjectAltName=DNS:localhost,DNS:" + socket.gethostname(),
                        "-addext", "basicConstraints=critical,CA:TRUE"],
                       check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, stdout=subprocess.DEVNULL)
    return cert, key


class Handler(http.server.SimpleHTTPRequestHandler):
    def copyfile(self, source, outputfile):
        if not self.path.endswith(".msi"):
            return shutil.copyfileobj(source, outputfile)
        while True:
            piece = source.read(65536)
            if not piece:
                break
            outputfile.write(piece)
            time.sleep(0.1)


def main():
    if not os.path.exists(PACKAGE):
        with open(PACKAGE, "wb") as f:
            f.write(bytes(PACKAGE_SIZE))
    cert, key = make_certificate()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), functools.partial(Handler, directory=WWW))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Stand-in update server on https://localhost:%d/" % PORT, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
