#!/usr/bin/env python3
"""Stand-in for SQL Server, for Truck Tracker Service's tests and tries.

A TDS 7.4 server on 127.0.0.1 (no encryption, any login) with SQLite behind it: the database that a login
names is <data>/<name>.db, made from schema.sql beside this file when missing. A stored-procedure call runs
that procedure's body from the StoredProcedures table with its @parameters; a SQL batch runs its text. Each
answers the rows of its last statement that returns rows. Python's standard library only.

    python3 stubs/sqlserver/sqlserver.py --port 1433 --data <folder>
"""
import argparse
import os
import socketserver
import sqlite3
import struct

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "schema.sql")
COLLATION = b"\x09\x04\xd0\x00\x34"
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
COMMANDS = {"INSERT": 0xC3, "DELETE": 0xC4, "UPDATE": 0xC5}


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, command=0, count=0):
    return bytes([kind]) + struct.pack("<HHQ", status, command, count)


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + b_varchar(new) + b_varchar(old))


def error(number, message):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("sqlserver") + b_varchar("")
    return token(0xAA, body + struct.pack("<i", 1))


def statements(sql):
    """Splits SQL into statements on semicolons that end a complete statement."""
    found, current = [], ""
    for part in sql.split(";"):
        current += part + ";"
        if sqlite3.complete_statement(current):
            found.append(current)
            current = ""
    if current.strip(" \t\r\n;"):
        found.append(current)
    return [s for s in found if s.strip(" \t\r\n;")]


def result_set(columns, rows):
    """COLMETADATA and ROW tokens: integers as int, everything else as nvarchar."""
    kinds = []
    for i in range(len(columns)):
        values = [row[i] for row in rows if row[i] is not None]
        kinds.append("int" if values and all(isinstance(v, int) for v in values) else "str")
    out = bytearray(b"\x81" + struct.pack("<H", len(columns)))
    for name, kind in zip(columns, kinds):
        out += b"\x00\x00\x00\x00\x01\x00"
        out += b"\x26\x04" if kind == "int" else b"\xe7" + struct.pack("<H", 8000) + COLLATION
        out += b_varchar(name)
    for row in rows:
        out += b"\xd1"
        for value, kind in zip(row, kinds):
            if value is None:
                out += b"\x00" if kind == "int" else b"\xff\xff"
            elif kind == "int":
                out += b"\x04" + struct.pack("<i", value)
            else:
                data = str(value).encode("utf-16-le")[:8000]
                out += struct.pack("<H", len(data)) + data
    return bytes(out)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, size):
        self.pos += size
        return self.data[self.pos - size:self.pos]

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode("utf-16-le")


def read_parameter(reader):
    """One RPC parameter: its name without '@' and its value (int or nvarchar, NULL as None)."""
    name = reader.text(reader.unpack("B")).lstrip("@")
    reader.take(1)  # status
    kind = reader.unpack("B")
    if kind == 0x26:  # INTN
        reader.take(1)
        size = reader.unpack("B")
        return name, int.from_bytes(reader.take(size), "little", signed=True) if size else None
    if kind == 0xE7:  # NVARCHAR
        max_size = reader.unpack("H")
        reader.take(5)
        if max_size != 0xFFFF:
            size = reader.unpack("H")
            return name, None if size == 0xFFFF else reader.take(size).decode("utf-16-le")
        if reader.unpack("Q") == 0xFFFFFFFFFFFFFFFF:  # PLP NULL
            return name, None
        data = b""
        size = reader.unpack("I")
        while size:
            data += reader.take(size)
            size = reader.unpack("I")
        return name, data.decode("utf-16-le")
    raise ValueError("parameter type 0x%02x is not supported" % kind)


class Connection(socketserver.BaseRequestHandler):
    def receive(self):
        """One whole message: its packet type and payload, gathered across packets."""
        kind, payload = None, b""
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read(length - 8)
            if status & 0x01:
                return kind, payload

    def read(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, payload):
        for start in range(0, max(len(payload), 1), 4000):
            part = payload[start:start + 4000]
            last = 1 if start + 4000 >= len(payload) else 0
            self.request.sendall(struct.pack(">BBHHBB", 4, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        self.db = None
        try:
            while True:
                kind, payload = self.receive()
                if kind is None:
                    return
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    self.send(self.login(payload))
                elif kind in (0x01, 0x03):
                    self.send(self.request_answer(kind, Reader(payload, struct.unpack("<I", payload[:4])[0])))
                elif kind == 0x06:
                    self.send(done(0xFD, DONE_ATTN))
        finally:
            if self.db is not None:
                self.db.close()

    def prelogin(self):
        data = [b"\x0f\x00\x07\xd0\x00\x00", b"\x02", b"\x00", b"\x00"]  # VERSION, ENCRYPTION, INSTOPT, MARS
        offset, table, body = 5 * len(data) + 1, b"", b""
        for option, value in zip((0, 1, 2, 4), data):
            table += struct.pack(">BHH", option, offset + len(body), len(value))
            body += value
        return table + b"\xff" + body

    def login(self, payload):
        offset, chars = struct.unpack("<HH", payload[68:72])
        name = payload[offset:offset + 2 * chars].decode("utf-16-le") or "master"
        path = os.path.join(self.server.data, name + ".db")
        missing = not os.path.exists(path)
        self.db = sqlite3.connect(path, isolation_level=None, timeout=30, check_same_thread=False)
        if missing:
            with open(SCHEMA, encoding="utf-8") as f:
                self.db.executescript(f.read())
        ack = b"\x01\x74\x00\x00\x04" + b_varchar("sqlserver") + b"\x0f\x00\x07\xd0"
        return (env_change(1, name, "master") + b"\xe3\x08\x00\x07\x05\x09\x04\xd0\x00\x34\x00"
                + token(0xAD, ack) + env_change(4, "8000", "4096") + done(0xFD, 0))

    def request_answer(self, kind, reader):
        rpc = kind == 0x03
        inner = 0xFF if rpc else 0xFD
        try:
            if rpc:
                name_length = reader.unpack("H")
                if name_length == 0xFFFF:
                    raise ValueError("procedure id %d is not supported" % reader.unpack("H"))
                name = reader.text(name_length)
                reader.take(2)  # option flags
                parameters = {}
                while reader.pos < len(reader.data):
                    key, value = read_parameter(reader)
                    parameters[key] = value
                row = self.db.execute("SELECT Body FROM StoredProcedures WHERE Name = ?", (name,)).fetchone()
                if row is None:
                    return error(2812, "Could not find stored procedure '%s'." % name) + done(0xFE, DONE_ERROR)
                sql = row[0]
            else:
                sql, parameters = reader.data[reader.pos:].decode("utf-16-le"), {}
            out, rows = bytearray(), None
            for statement in statements(sql):
                cursor = self.db.execute(statement, parameters)
                if cursor.description:
                    rows = ([c[0] for c in cursor.description], cursor.fetchall())
                elif cursor.rowcount >= 0:
                    command = COMMANDS.get(statement.split(None, 1)[0].upper(), 0xC5)
                    out += done(inner, DONE_COUNT | DONE_MORE, command, cursor.rowcount)
            if rows is not None:
                out += result_set(*rows) + done(inner, DONE_COUNT | DONE_MORE, 0xC1, len(rows[1]))
        except (sqlite3.Error, ValueError, struct.error, UnicodeError) as e:
            return error(50000, str(e)) + done(0xFE if rpc else 0xFD, DONE_ERROR)
        if rpc:
            return bytes(out) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0)
        return bytes(out) + done(0xFD, 0)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in: TDS over TCP with SQLite behind it")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--data", required=True, help="folder of the SQLite databases")
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    server = Server(("127.0.0.1", args.port), Connection)
    server.data = args.data
    print("listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
