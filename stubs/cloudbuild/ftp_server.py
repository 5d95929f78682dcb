#!/usr/bin/python3
# FTP stand-in for the Cloud Build Server's FTP host, over Debian's python3-pyftpdlib: one user
# (the code's FTP user and password) whose root is ROOT, with full rights (list, read, write,
# create and remove folders, rename, delete), on HOST:PORT with passive ports 30100-30199.
# Usage: ftp_server.py ROOT USER PASSWORD [PORT] [HOST]
import logging, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root, user, password = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) > 4 else 2121
host = sys.argv[5] if len(sys.argv) > 5 else "127.0.0.1"
logging.basicConfig(level=logging.INFO, format="%(asctime)s %(message)s")
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
FTPHandler.authorizer = authorizer
FTPHandler.passive_ports = range(30100, 30200)
FTPServer((host, port), FTPHandler).serve_forever()
