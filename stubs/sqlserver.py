#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had on these machines: it serves 127.0.0.1 at the port given as its
argument, speaks enough TDS 7.4 for Mono's SqlClient, and does the work of the three commands that
Tiny.Testing's DatabaseTestContext sends (create a database, kill its sessions, detach it) on a catalogue of
databases it keeps."""
import re
import socketserver
import struct
import sys
import threading

catalogue = {}
lock = threading.Lock()


def ucs2(text):
    return text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(text)]) + ucs2(text)


def done(token=0xFD, status=0, count=0):
    return struct.pack('<BHHQ', token, status, 0, count)


def error(number, message):
    body = struct.pack('<iBBH', number, 1, 16, len(message)) + ucs2(message) + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def select_one():
    columns = struct.pack('<BHIHB', 0x81, 1, 0, 0, 0x38) + b_varchar('')
    return columns + struct.pack('<Bi', 0xD1, 1) + done(status=0x10, count=1)


def login_ack():
    collation = b'\x09\x04\xd0\x00\x34'
    env = struct.pack('<BHBB', 0xE3, 3 + len(collation), 7, len(collation)) + collation + b'\x00'
    body = b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x01\x00\x00\x00'
    return env + struct.pack('<BH', 0xAD, len(body)) + body + done()


def create(text):
    name = re.search(r'CREATE DATABASE "((?:[^"]|"")*)"', text).group(1).replace('""', '"')
    with lock:
        if name in catalogue:
            return done()
        files = [f.replace("''", "'") for f in re.findall(r"FILENAME = '((?:[^']|'')*)'", text)]
        for path in files:
            open(path, 'wb').close()
        catalogue[name] = files
    return select_one()


def rpc(data):
    position = struct.unpack_from('<I', data)[0]
    length = struct.unpack_from('<H', data, position)[0]
    if length == 0xFFFF:  # sp_executesql by id: the kill batch; no other sessions are tracked, so there is nothing to kill
        return done(0xFE)
    procedure = data[position + 2:position + 2 + 2 * length].decode('utf-16-le')
    if procedure != 'sp_detach_db':
        return error(2812, "Could not find stored procedure '%s'." % procedure) + done(0xFE, 2)
    position += 2 + 2 * length + 2  # the name and the option flags
    position += 1 + 2 * data[position] + 1 + 1 + 2 + 5  # the first parameter's name, status, nvarchar type, size, collation
    size = struct.unpack_from('<H', data, position)[0]
    name = data[position + 2:position + 2 + size].decode('utf-16-le')
    with lock:
        if catalogue.pop(name, None) is None:
            return error(15010, "The database '%s' does not exist." % name) + done(0xFE, 2)
    return done(0xFE)


def prelogin():
    options = [(0, b'\x0f\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
    offset = 5 * len(options) + 1
    head, tail = b'', b''
    for token, value in options:
        head += struct.pack('>BHH', token, offset + len(tail), len(value))
        tail += value
    return head + b'\xff' + tail


class Session(socketserver.BaseRequestHandler):
    def read(self, size):
        data = b''
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def message(self):
        kind, data, status = None, b'', 0
        while not status & 1:
            kind, status, length = struct.unpack('>BBH4x', self.read(8))
            data += self.read(length - 8)
        return kind, data

    def handle(self):
        try:
            while True:
                kind, data = self.message()
                if kind == 0x12:
                    answer = prelogin()
                elif kind == 0x10:
                    answer = login_ack()
                elif kind == 0x01:
                    answer = create(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'))
                elif kind == 0x03:
                    answer = rpc(data)
                else:
                    answer = done(status=0x20)
                self.request.sendall(struct.pack('>BBHHBB', 0x04, 1, len(answer) + 8, 0, 1, 0) + answer)
        except EOFError:
            pass


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    Server(('127.0.0.1', int(sys.argv[1])), Session).serve_forever()
