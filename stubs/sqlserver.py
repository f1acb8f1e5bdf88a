#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which cannot be had here.

Speaks as much TDS 7.4 on 127.0.0.1 as System.Data.SqlClient needs (PRELOGIN without encryption,
LOGIN7, SQL batches, RPC calls of stored procedures and sp_executesql) and hands storage and
queries on to SQLite, in memory for the life of the process. Only the T-SQL forms that apir's own
SQL and the README's example script use are rewritten; INFORMATION_SCHEMA is kept as tables.

    python3 stubs/sqlserver.py --port 1433
"""
import argparse
import datetime
import re
import socketserver
import sqlite3
import struct
import threading
import uuid

I, S = re.I, re.S
COLLATION = b'\x09\x04\xd0\x00\x34'
NAME = r'(?:\[?dbo\]?\.)?\[?(\w+)\]?'

db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
db.execute("ATTACH ':memory:' AS INFORMATION_SCHEMA")
for table in ('ROUTINES(ROUTINE_NAME, ROUTINE_TYPE, ROUTINE_DEFINITION)',
              'PARAMETERS(SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE, PARAMETER_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH)',
              'COLUMNS(TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH)',
              'TABLE_CONSTRAINTS(CONSTRAINT_NAME, TABLE_NAME, CONSTRAINT_TYPE)',
              'KEY_COLUMN_USAGE(CONSTRAINT_NAME, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION)'):
    db.execute('CREATE TABLE INFORMATION_SCHEMA.' + table)
lock = threading.RLock()
procs = {}      # lower-case name -> (name, [(parameter, default, has default)], body, source)
identity = {}   # (table, column), lower case -> the declared type
db.create_function('OBJECT_ID', 1, lambda name: name)
db.create_function('OBJECT_DEFINITION', 1, lambda name: procs[name.lower()][3] if name and name.lower() in procs else None)
db.create_function('COLUMNPROPERTY', 3, lambda table, column, prop: int(
    (str(table).lower(), str(column).lower()) in identity) if str(prop).lower() == 'isidentity' else None)
db.create_function('GETDATE', 0, lambda: datetime.datetime.now().isoformat(' ', 'milliseconds'))


class SqlError(Exception):
    pass


def split(sql, separator=';'):
    """Splits on the separator outside strings, names, comments and parentheses."""
    parts, current, depth = [], '', 0
    for token in re.findall(r"'(?:[^']|'')*'|\[[^\]]*\]|\"[^\"]*\"|--[^\n]*|/\*.*?\*/|[^'\[\"();,\-/]+|.", sql, S):
        depth += {'(': 1, ')': -1}.get(token, 0)
        if token == separator and depth == 0:
            parts.append(current)
            current = ''
        else:
            current += token
    return [part.strip() for part in parts + [current] if part.strip()]


def translate(sql):
    """Rewrites the T-SQL forms that SQLite does not run as written; parameter names go lower case."""
    sql = re.sub(r"'(?:[^']|'')*'|@\w+", lambda m: m.group(0).lower() if m.group(0)[0] == '@' else m.group(0), sql)
    sql = re.sub(r'\bSET\s+NOCOUNT\s+(ON|OFF)\b', '', sql, flags=I)
    sql = re.sub(r'\bSCOPE_IDENTITY\s*\(\s*\)', 'last_insert_rowid()', sql, flags=I)
    sql = re.sub(r'\(\s*max\s*\)', '(-1)', sql, flags=I)
    sql = re.sub(r'\bdbo\]?\.\[?', '', sql, flags=I)
    return re.sub(r'\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?(.*)$', r'SELECT \2 LIMIT \1', sql, flags=I | S).strip()


def refresh_tables():
    """Rebuilds INFORMATION_SCHEMA's table views from SQLite's own catalog."""
    for view in ('COLUMNS', 'TABLE_CONSTRAINTS', 'KEY_COLUMN_USAGE'):
        db.execute('DELETE FROM INFORMATION_SCHEMA.' + view)
    tables = db.execute("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'").fetchall()
    for (table,) in tables:
        constraint = 'PK_' + table
        for cid, column, declared, notnull, _, pk in db.execute('PRAGMA main.table_info("%s")' % table).fetchall():
            declared = identity.get((table.lower(), column.lower()), declared)
            m = re.match(r'(\w+)\s*(?:\(\s*(-?\d+))?', declared)
            sized = m.group(2) and ('char' in m.group(1).lower() or 'binary' in m.group(1).lower())
            length = int(m.group(2)) if sized else None
            db.execute('INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES (?, ?, ?, ?, ?, ?)',
                       (table, column, cid + 1, 'NO' if notnull or pk else 'YES', m.group(1).lower(), length))
            if pk:
                db.execute('INSERT INTO INFORMATION_SCHEMA.KEY_COLUMN_USAGE VALUES (?, ?, ?, ?)', (constraint, table, column, pk))
        db.execute("INSERT INTO INFORMATION_SCHEMA.TABLE_CONSTRAINTS SELECT DISTINCT CONSTRAINT_NAME, TABLE_NAME, 'PRIMARY KEY' "
                   'FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_NAME = ?', (table,))


def literal(text):
    if text is None or text.upper() == 'NULL':
        return None
    if text.startswith("'"):
        return text[1:-1].replace("''", "'")
    return float(text) if '.' in text else int(text)


def drop_proc(name):
    if name.lower() not in procs:
        raise SqlError("Cannot drop the procedure '%s', because it does not exist or you do not have permission." % name)
    del procs[name.lower()]
    db.execute('DELETE FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_NAME = ?', (name,))
    db.execute('DELETE FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME = ?', (name,))


def create_proc(source):
    m = re.match(r'\s*CREATE\s+PROC(?:EDURE)?\s+' + NAME + r'(.*?)\bAS\b(.*)$', source, I | S)
    if not m:
        raise SqlError('Incorrect syntax near CREATE PROCEDURE.')
    name, head, body = m.groups()
    if name.lower() in procs:
        raise SqlError("There is already an object named '%s' in the database." % name)
    head = head.strip()
    if head.startswith('(') and head.endswith(')'):
        head = head[1:-1]
    params = []
    for position, text in enumerate(split(head, ','), 1):
        p = re.match(r"(@\w+)\s+(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*\d+\s*)?\))?\s*(?:=\s*('(?:[^']|'')*'|[-\w.]+))?\s*(OUT|OUTPUT)?\s*$", text, I)
        if not p:
            raise SqlError("Incorrect syntax near '%s'." % text)
        length = None if p.group(3) is None else -1 if p.group(3).lower() == 'max' else int(p.group(3))
        params.append((p.group(1), literal(p.group(4)), p.group(4) is not None))
        db.execute('INSERT INTO INFORMATION_SCHEMA.PARAMETERS VALUES (?, ?, ?, ?, ?, ?)',
                   (name, position, 'INOUT' if p.group(5) else 'IN', p.group(1), p.group(2).lower(), length))
    body = body.strip()
    if re.match(r'BEGIN\b', body, I) and re.search(r'\bEND\s*;?\s*$', body, I):
        body = re.sub(r'\bEND\s*;?\s*$', '', body[5:], flags=I)
    procs[name.lower()] = (name, params, body, source)
    db.execute("INSERT INTO INFORMATION_SCHEMA.ROUTINES VALUES (?, 'PROCEDURE', ?)", (name, source))


def run_statement(statement, args, results):
    """Runs one statement; a SELECT adds its columns and rows to results. Returns the rows affected."""
    m = re.match(r'\s*DROP\s+PROC(?:EDURE)?\s+' + NAME + r'\s*$', statement, I)
    if m:
        return drop_proc(m.group(1)) or 0
    if re.match(r'\s*CREATE\s+PROC', statement, I):
        return create_proc(statement) or 0
    sql = translate(statement)
    table = re.match(r'CREATE\s+TABLE\s+\[?(\w+)\]?', sql, I)
    if table:
        for column, declared in re.findall(r'\[?(\w+)\]?\s+(\w+)\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)', sql, I):
            identity[(table.group(1).lower(), column.lower())] = declared
        sql = re.sub(r'(\[?\w+\]?\s+)\w+\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)', r'\1INTEGER', sql, flags=I)
    if not sql:
        return 0
    names = set(re.findall(r'@(\w+)', re.sub(r"'(?:[^']|'')*'", '', sql)))
    cursor = db.execute(sql, {name: args.get(name) for name in names})
    if re.match(r'(CREATE|DROP|ALTER)\s+TABLE', sql, I):
        refresh_tables()
    if cursor.description:
        results.append(([d[0] for d in cursor.description], cursor.fetchall()))
        return len(results[-1][1])
    return max(cursor.rowcount, 0)


def run_batch(sql, args, done_token):
    """Runs a batch (or a procedure body) statement by statement, as TDS tokens."""
    out = b''
    statements = [sql] if re.match(r'\s*CREATE\s+PROC', sql, I) else split(sql)
    for statement in statements:
        results = []
        count = run_statement(statement, args, results)
        for columns, rows in results:
            out += result_set(columns, rows)
        out += done(done_token, 0x11, count)
    return out


def exec_proc(name, given):
    if name.lower() not in procs:
        raise SqlError("Could not find stored procedure '%s'." % name)
    proc_name, params, body, _ = procs[name.lower()]
    args = {}
    for param, default, has_default in params:
        key = param[1:].lower()
        if key not in given and not has_default:
            raise SqlError("Procedure or function '%s' expects parameter '%s', which was not supplied." % (proc_name, param))
        args[key] = given.get(key, default)
    return run_batch(body, args, 0xFF) + b'\x79' + struct.pack('<i', 0)


# TDS encoding

def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status, count=0):
    return bytes([kind]) + struct.pack('<HHQ', status, 0, count)


def error(message):
    return token(0xAA, struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1))


def plp(data):
    if data is None:
        return b'\xff' * 8
    return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\x00' * 4


def result_set(columns, rows):
    """COLMETADATA and ROW tokens; a column's type follows its values."""
    kinds = []
    for i in range(len(columns)):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append('int' if all(-2**31 <= v < 2**31 for v in values) else 'bigint')
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append('float')
        else:
            kinds.append('binary' if any(isinstance(v, bytes) for v in values) else 'text')
    types = {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'float': b'\x6d\x08', 'text': b'\xe7\xff\xff' + COLLATION, 'binary': b'\xa5\xff\xff'}
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, kind in zip(columns, kinds):  # an expression column has no name
        out += struct.pack('<IH', 0, 1) + types[kind] + b_varchar('' if '(' in name else name)
    for row in rows:
        out += b'\xd1'
        for value, kind in zip(row, kinds):
            if kind in ('text', 'binary'):
                out += plp(None if value is None else value if isinstance(value, bytes) else str(value).encode('utf-16le'))
            elif value is None:
                out += b'\x00'
            else:
                out += {'int': b'\x04' + struct.pack('<i', value), 'bigint': b'\x08' + struct.pack('<q', value),
                        'float': b'\x08' + struct.pack('<d', value)}[kind]
    return out


# TDS decoding of RPC parameters

FIXED = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3B: 4, 0x3E: 8, 0x7F: 8, 0x3D: 8}


def decode(kind, raw, scale=0):
    if kind in (0x3B, 0x3E, 0x6D):
        return struct.unpack('<f' if len(raw) == 4 else '<d', raw)[0]
    if kind in (0x3D, 0x6F):
        days, ticks = struct.unpack('<iI' if len(raw) == 8 else '<HH', raw)
        time = datetime.timedelta(seconds=ticks / 300) if len(raw) == 8 else datetime.timedelta(minutes=ticks)
        return (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days) + time).isoformat(' ')
    if kind in (0x6A, 0x6C):
        value = int.from_bytes(raw[1:], 'little') * (1 if raw[0] else -1)
        return value / 10 ** scale if scale else value
    if kind == 0x24:
        return str(uuid.UUID(bytes_le=raw))
    if kind in (0xE7, 0xEF):
        return raw.decode('utf-16le')
    if kind in (0xA7, 0xAF):
        return raw.decode('latin-1')
    if kind in (0xA5, 0xAD):
        return raw
    return int.from_bytes(raw, 'little', signed=kind != 0x30)


def read_param(data, pos):
    length = data[pos]
    name = data[pos + 1:pos + 1 + 2 * length].decode('utf-16le')
    pos += 1 + 2 * length + 1
    kind, scale = data[pos], 0
    pos += 1
    if kind in FIXED:
        return name, decode(kind, data[pos:pos + FIXED[kind]]), pos + FIXED[kind]
    if kind in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):
        max_length = struct.unpack_from('<H', data, pos)[0]
        pos += 2 + (5 if kind in (0xA7, 0xAF, 0xE7, 0xEF) else 0)
        if max_length == 0xFFFF:
            total = struct.unpack_from('<Q', data, pos)[0]
            pos += 8
            if total == 2**64 - 1:
                return name, None, pos
            raw = b''
            while True:
                chunk = struct.unpack_from('<I', data, pos)[0]
                raw += data[pos + 4:pos + 4 + chunk]
                pos += 4 + chunk
                if chunk == 0:
                    return name, decode(kind, raw), pos
        length = struct.unpack_from('<H', data, pos)[0]
        pos += 2
        if length == 0xFFFF:
            return name, None, pos
    else:
        if kind in (0x6A, 0x6C):
            scale = data[pos + 2]
            pos += 3
        elif kind != 0x28:
            pos += 1
        length = data[pos]
        pos += 1
        if length == 0:
            return name, None, pos
    return name, decode(kind, data[pos:pos + length], scale), pos + length


class Connection(socketserver.BaseRequestHandler):
    def receive(self):
        message, kind = b'', None
        while True:
            header = self.exact(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.exact(length - 8) or b''
            if status & 1:
                return kind, message

    def exact(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(self.login(data))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20))
            elif kind in (0x01, 0x03):
                with lock:
                    self.send(self.request_tokens(kind, data[struct.unpack_from('<I', data)[0]:]))

    def prelogin(self):
        options = [(0, b'\x10\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        head, body = b'', b''
        for option, value in options:
            head += struct.pack('>BHH', option, len(options) * 5 + 1 + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        offset, length = struct.unpack_from('<HH', data, 68)
        database = data[offset:offset + 2 * length].decode('utf-16le') or 'master'
        return (token(0xE3, b'\x01' + b_varchar(database) + b_varchar('master'))
                + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                + token(0xE3, b'\x04' + b_varchar('4096') + b_varchar('4096'))
                + token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x10\x00\x00\x00')
                + done(0xFD, 0))

    def request_tokens(self, kind, data):
        final = 0xFD if kind == 0x01 else 0xFE
        try:
            if kind == 0x01:
                return run_batch(data.decode('utf-16le'), {}, 0xFD) + done(final, 0)
            out, pos = b'', 0
            while pos < len(data):
                length = struct.unpack_from('<H', data, pos)[0]
                if length == 0xFFFF:
                    name = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos + 2)[0], '?')
                    pos += 4
                else:
                    name = data[pos + 2:pos + 2 + 2 * length].decode('utf-16le')
                    pos += 2 + 2 * length
                pos += 2
                params = []
                while pos < len(data) and data[pos] not in (0x80, 0xFE, 0xFF):
                    param, value, pos = read_param(data, pos)
                    params.append((param, value))
                pos += 1
                if name.lower() == 'sp_executesql':
                    args = {param[1:].lower(): value for param, value in params[2:]}
                    out += run_batch(params[0][1], args, 0xFF) + done(final, 0)
                else:
                    out += exec_proc(name, {param[1:].lower(): value for param, value in params}) + done(final, 0)
            return out
        except (SqlError, sqlite3.Error) as e:
            return error(str(e)) + done(final, 0x02)


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description='SQL Server stand-in')
    parser.add_argument('--port', type=int, default=1433)
    port = parser.parse_args().port
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Connection)
    print('sqlserver.py listening on 127.0.0.1:%d' % port, flush=True)
    server.serve_forever()
