#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server: a small TDS 7.4 server that hands the SQL to SQLite.

Usage: tds_server.py PORT FOLDER
Listens on 127.0.0.1:PORT; each database (the login's Initial Catalog) is the SQLite file FOLDER/NAME.db.
It answers PRELOGIN (no encryption), LOGIN7 (any user and password) and SQL batches: rows of the first
statement that gives rows (every column as NVARCHAR), the rows-affected count, or an ERROR token."""
import os, socketserver, sqlite3, struct, sys

def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")

def done(status, count=0, command=0):
    return b"\xfd" + struct.pack("<HHQ", status, command, count)

class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        body, last = b"", False
        while not last:
            header = self.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            body += self.read(length - 8)
            last = status & 1
        return kind, body

    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                break
            data += part
        return data

    def send(self, kind, body):
        for i in range(0, max(len(body), 1), 4088):
            part = body[i:i + 4088]
            status = 1 if i + 4088 >= len(body) else 0
            self.request.sendall(struct.pack(">BBHHBB", kind, status, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        self.db = None
        while True:
            kind, body = self.read_message()
            if kind is None:
                break
            if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION = not supported
                self.send(4, b"\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff" + b"\x0f\x00\x00\x00\x00\x00" + b"\x02")
            elif kind == 0x10:  # LOGIN7
                offset, chars = struct.unpack("<HH", body[68:72])
                name = body[offset:offset + 2 * chars].decode("utf-16-le") or "master"
                self.db = sqlite3.connect(os.path.join(sys.argv[2], name + ".db"), isolation_level=None)
                ack = b"\x01\x74\x00\x00\x04" + b_varchar("tds_server") + b"\x0f\x00\x00\x00"
                env = b"\x04" + b_varchar("4096") + b_varchar("4096")
                self.send(4, b"\xad" + struct.pack("<H", len(ack)) + ack
                          + b"\xe3" + struct.pack("<H", len(env)) + env + done(0))
            elif kind == 0x01:  # SQL batch: ALL_HEADERS, then the text
                self.send(4, self.run(body[struct.unpack("<I", body[:4])[0]:].decode("utf-16-le")))
            else:
                self.send(4, done(0))

    def run(self, text):
        rows, columns, count, start, rest = None, None, 0, 0, text
        try:
            while rest.strip():
                # najkrótszy kompletny fragment do średnika to jedna instrukcja
                end = rest.find(";") + 1 or len(rest)
                while not sqlite3.complete_statement(rest[:end] + ";") and end < len(rest):
                    end = rest.find(";", end) + 1 or len(rest)
                statement, rest = rest[:end], rest[end:]
                cursor = self.db.execute(statement)
                if cursor.description and rows is None:
                    columns, rows = [c[0] for c in cursor.description], cursor.fetchall()
                elif cursor.rowcount > 0:
                    count += cursor.rowcount
                start += len(statement)
        except sqlite3.Error as e:
            line = text[:start + len(statement) - len(statement.lstrip())].count("\n") + 1
            message = str(e).encode("utf-16-le")
            error = struct.pack("<IBBH", 50000, 1, 16, len(message) // 2) + message + b_varchar("tds_server") \
                + b_varchar("") + struct.pack("<I", line)
            return b"\xaa" + struct.pack("<H", len(error)) + error + done(2)
        if rows is None:
            return done(0x10, count)
        out = b"\x81" + struct.pack("<H", len(columns))
        for name in columns:
            out += struct.pack("<IHBH", 0, 1, 0xE7, 8000) + b"\x09\x04\xd0\x00\x34" + b_varchar(name)
        for row in rows:
            out += b"\xd1"
            for value in row:
                data = None if value is None else str(value).encode("utf-16-le")[:8000]
                out += b"\xff\xff" if data is None else struct.pack("<H", len(data)) + data
        return out + done(0x10, len(rows), 0xC1)  # SELECT

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

if __name__ == "__main__":
    Server(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
