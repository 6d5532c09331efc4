# Test FTP server: pyftpdlib on 127.0.0.1 and a free port, printed first; user "user", password
# "password", home argv[1]. With a PEM file (certificate and key) as argv[2], explicit FTPS.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

handler = FTPHandler
if len(sys.argv) > 2:
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[2]
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user("user", "password", sys.argv[1], perm="elradfmw")
server = FTPServer(("127.0.0.1", 0), handler)
print(server.address[1], flush=True)
server.serve_forever()
