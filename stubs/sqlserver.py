#!/usr/bin/env python3
"""Stand-in for SQL Server, where none can be had: speaks just enough TDS for System.Data.SqlClient on
localhost:1433 (login, then RPCs for sp_executesql and fxsp_Purge_exe_byMsg; no TLS, no SQL batches).
sqlite3 keeps the data in FILE and runs the statements as sent. Usage: python3 stubs/sqlserver.py FILE"""
import datetime, socketserver, sqlite3, struct, sys

COLLATION = bytes.fromhex('0904d00034')
PRELOGIN = bytes.fromhex('00001a0006' '0100200001' '0200210001' '0300220000' '0400220001' 'ff' '100000000000' '020000')


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status=0, count=0, token=0xFE):
    return struct.pack('<BHHQ', token, status, 0, count)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode('utf-16-le')

    def value(self):
        kind = self.unpack('B')
        if kind == 0xE7:
            self.take(7)
            size = self.unpack('H')
            return None if size == 0xFFFF else self.text(size // 2)
        self.take(1)
        raw = self.take(self.unpack('B'))
        if kind not in (0x26, 0x68, 0x6F):
            raise ValueError('Unsupported parameter type 0x%02X' % kind)
        if not raw:
            return None
        if kind == 0x6F:
            days, ticks = struct.unpack('<iI', raw)
            when = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks // 300)
            return when.strftime('%Y-%m-%d %H:%M:%S')
        return int.from_bytes(raw, 'little', signed=True)


def rows(cursor):
    found = cursor.fetchall()
    numeric = [found != [] and all(type(row[i]) in (int, type(None)) for row in found) for i in range(len(cursor.description))]
    out = struct.pack('<BH', 0x81, len(numeric))
    for column, number in zip(cursor.description, numeric):
        out += struct.pack('<IH', 0, 1) + (b'\x26\x08' if number else b'\xE7\x40\x1F' + COLLATION) + b_varchar(column[0])
    for row in found:
        out += b'\xD1'
        for value, number in zip(row, numeric):
            if value is None:
                out += b'\x00' if number else b'\xFF\xFF'
            elif number:
                out += b'\x08' + struct.pack('<q', value)
            else:
                text = str(value).encode('utf-16-le')
                out += struct.pack('<H', len(text)) + text
    return out + done(0x10, len(found))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(sys.argv[1], isolation_level=None)
        message = b''
        while len(header := self.rfile.read(8)) == 8:
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.rfile.read(length - 8)
            if not status & 0x01:
                continue
            if kind == 0x12:
                self.send(PRELOGIN)
            elif kind == 0x10:
                ack = b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x10\x00\x00\x00'
                env = b'\x07\x05' + COLLATION + b'\x00'
                self.send(struct.pack('<BH', 0xAD, len(ack)) + ack + struct.pack('<BH', 0xE3, len(env)) + env
                          + done(token=0xFD))
            elif kind == 0x03:
                self.send(self.rpc(Reader(message)))
            message = b''

    def send(self, payload):
        for start in range(0, len(payload), 4088):
            chunk = payload[start:start + 4088]
            last = start + 4088 >= len(payload)
            self.wfile.write(struct.pack('>BBHHBB', 0x04, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def rpc(self, reader):
        reader.take(reader.unpack('I') - 4)
        size = reader.unpack('H')
        name = 'sp_executesql' if size == 0xFFFF and reader.unpack('H') == 10 else reader.text(size)
        reader.take(2)
        params = []
        try:
            while reader.pos < len(reader.data):
                params.append((reader.text(reader.unpack('B')), reader.take(1), reader.value()))
            values = {key[1:]: value for key, status, value in params if key}
            if name == 'sp_executesql':
                cursor = self.db.execute(params[0][2], values)
                return rows(cursor) if cursor.description else done(0x10, max(cursor.rowcount, 0))
            if name == 'fxsp_Purge_exe_byMsg':
                cursor = self.db.execute('DELETE FROM fxtb_Messages_Owners WHERE xUserMsgID = :xUserMsgID AND xMessageID = :xMessageID', values)
                ordinal = [key for key, status, value in params].index('@xResultID')
                return (struct.pack('<BH', 0xAC, ordinal) + b_varchar('@xResultID') + struct.pack('<BIH', 1, 0, 0)
                        + b'\x26\x04\x04' + struct.pack('<i', cursor.rowcount) + done())
            raise ValueError("Could not find stored procedure '%s'." % name)
        except (sqlite3.Error, ValueError) as error:
            text = str(error)
            body = (struct.pack('<iBBH', 50000, 1, 16, len(text)) + text.encode('utf-16-le')
                    + b_varchar('sqlserver.py') + b_varchar(name) + struct.pack('<i', 1))
            return struct.pack('<BH', 0xAA, len(body)) + body + done(0x02)


if __name__ == '__main__':
    sqlite3.connect(sys.argv[1], isolation_level=None).execute(
        'CREATE TABLE IF NOT EXISTS fxtb_Messages_Owners (xUserMsgID INTEGER, xMessageID INTEGER, xCrDate DATETIME)')
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
