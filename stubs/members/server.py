# Replacement for the club's server https://members.example: serves the files under www/ over HTTPS on this machine.
import functools, http.server, os, ssl
here = os.path.dirname(os.path.abspath(__file__))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(here, "www")))
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(here, "cert.pem"), os.path.join(here, "key.pem"))
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
