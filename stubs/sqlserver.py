#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1:1433 that hands each statement to SQLite.
It answers only what DataContext sends through System.Data.SqlClient: PRELOGIN, LOGIN7 (any login),
RPC sp_executesql and plain SQL batches. Data lives in stubs/sqlserver.db; a new file gets src/Repository/Schema.sql."""
import datetime, os, re, socketserver, sqlite3, struct

HERE = os.path.dirname(os.path.abspath(__file__))
DB = os.path.join(HERE, 'sqlserver.db')
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def done(status, count):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + struct.pack('<H', len(message)) + message.encode('utf-16le')
    body += b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body + done(0x02, 0)


def envchange(kind, new, old=b'\x00'):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def login():
    ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + b_varchar('stub') + bytes([16, 0, 0, 0])
    return (envchange(1, b_varchar('Valtetix_Assessment')) + envchange(7, bytes([5]) + COLLATION)
            + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0, 0))


def read_value(data, pos, kind):
    """Reads one RPC parameter's TYPE_INFO and value; returns the value and the next position."""
    if kind == 0xE7:
        length, = struct.unpack_from('<H', data, pos + 7)
        pos += 9
        if length == 0xFFFF:
            return None, pos
        return data[pos:pos + length].decode('utf-16le'), pos + length
    length = data[pos + 1]
    value = data[pos + 2:pos + 2 + length]
    pos += 2 + length
    if not length:
        return None, pos
    if kind == 0x26:
        return int.from_bytes(value, 'little', signed=True), pos
    if kind == 0x6F:
        days, ticks = struct.unpack('<iI', value)
        return str(datetime.datetime(1900, 1, 1) + datetime.timedelta(days, ticks / 300)), pos
    raise ValueError('parameter type 0x%02X is not supported' % kind)


def parse_rpc(data):
    """sp_executesql: @stmt, @params, then the values by name."""
    pos = struct.unpack_from('<I', data)[0] + 6
    args = []
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode('utf-16le')
        pos += 2 + 2 * data[pos]
        value, pos = read_value(data, pos + 1, data[pos])
        args.append((name[1:].lower(), value))
    return args[0][1], dict(args[2:])


def run(db, data, rpc):
    try:
        sql, args = parse_rpc(data) if rpc else (data[struct.unpack_from('<I', data)[0]:].decode('utf-16le'), {})
        cursor = db.execute(re.sub(r'@\w+', lambda match: match.group().lower(), sql), args)
        rows = cursor.fetchall()
    except (sqlite3.Error, ValueError) as failure:
        return error(str(failure))
    if cursor.description is None:
        return done(0x10, cursor.rowcount)
    ints = [{type(row[i]) for row in rows} - {type(None)} == {int} for i in range(len(cursor.description))]
    out = b'\x81' + struct.pack('<H', len(ints))
    for column, isint in zip(cursor.description, ints):
        out += struct.pack('<IH', 0, 1) + (b'\x26\x08' if isint else b'\xE7\x40\x1F' + COLLATION) + b_varchar(column[0])
    for row in rows:
        out += b'\xD1'
        for value, isint in zip(row, ints):
            if value is None:
                out += b'\x00' if isint else b'\xFF\xFF'
            elif isint:
                out += b'\x08' + struct.pack('<q', value)
            else:
                text = str(value).encode('utf-16le')
                out += struct.pack('<H', len(text)) + text
    return out + done(0x10, len(rows))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        db = sqlite3.connect(DB, isolation_level=None)
        while True:
            data = b''
            while True:
                head = self.rfile.read(8)
                if len(head) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', head[:4])
                data += self.rfile.read(length - 8)
                if status & 1:
                    break
            if kind == 0x12:
                out = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([16, 0, 0, 0, 0, 0, 2])
            elif kind == 0x10:
                out = login()
            elif kind in (0x01, 0x03):
                out = run(db, data, kind == 0x03)
            else:
                continue
            for start in range(0, len(out), 4088):
                part = out[start:start + 4088]
                last = start + 4088 >= len(out)
                self.wfile.write(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)


if __name__ == '__main__':
    if not os.path.exists(DB):
        schema = open(os.path.join(HERE, '..', 'src', 'Repository', 'Schema.sql')).read()
        # SQL Server's IDENTITY and its default case-insensitive collation, as SQLite spells them
        schema = re.sub(r'(nvarchar\(\d+\))', r'\1 COLLATE NOCASE', schema.replace('int IDENTITY(1,1)', 'INTEGER'))
        sqlite3.connect(DB).executescript(schema)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
