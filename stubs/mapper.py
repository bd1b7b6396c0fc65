#!/usr/bin/env python3
# Stand-in for the port-mapper service on the database host (Model/Mapper.cs): on the
# loopback address and Mapper.MapperPort, it reads a line holding an applId and answers
# that application's port range "from:to", or nothing for an applId it doesn't know.
import socketserver

PORT = 2099
RANGES = {'demo': '30000:30009', 'other': '31000:31009'}


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        applid = self.rfile.readline().decode('utf-8', 'replace').strip()
        if applid in RANGES:
            self.wfile.write((RANGES[applid] + '\n').encode())


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(('127.0.0.1', PORT), Handler) as server:
    server.serve_forever()
