#!/usr/bin/python3
"""Stand-in for the update FTP server updates.example: Debian's pyftpdlib serving a folder of
manifests on 127.0.0.1:21 with TLS on control and data, for the user and password that are the
defaults of the library's FtpUserName and FtpPassword settings. setup.sh beside this file installs
it and makes the certificate.

usage: /usr/bin/python3 ftpserver.py FOLDER [PORT]
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

CERT_DIR = "/etc/ixtelin-ftp-stand-in"

authorizer = DummyAuthorizer()
authorizer.add_user("<FTP_USERNAME>", "<FTP_PASSWORD>", sys.argv[1], perm="elr")
handler = TLS_FTPHandler
handler.certfile = CERT_DIR + "/cert.pem"
handler.keyfile = CERT_DIR + "/key.pem"
handler.authorizer = authorizer
handler.tls_control_required = True
handler.tls_data_required = True
FTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 21), handler).serve_forever()
