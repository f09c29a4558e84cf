# A stand-in for SQL Server: it speaks the TDS 7.4 that SqlClient under Mono sends for DataAccess
# and its tests, and runs the SQL in a fresh SQLite database.
# Usage: python3 stubs/sqlserver.py SCHEMA.sql [PORT]
import re, socketserver, sqlite3, struct, sys, tempfile

COLLATION = bytes.fromhex('0904d00034')
DATABASE = tempfile.mkstemp(suffix='.db')[1]
PROCEDURES = {}


def b_varchar(s):
	return bytes([len(s)]) + s.encode('utf-16le')


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old=b''):
	return token(0xE3, bytes([kind, len(new)]) + new + bytes([len(old)]) + old)


def done(kind, status=0, count=0):
	return struct.pack('<BHHQ', kind, status, 0, count)


def connect():
	db = sqlite3.connect(DATABASE, isolation_level=None)
	db.execute('PRAGMA foreign_keys = ON')
	return db


def load(path):
	db = connect()
	for batch in re.split(r'^GO\s*$', open(path).read(), flags=re.M | re.I):
		procedure = re.match(r'\s*CREATE PROC\w*\s+(\w+).*?\bAS\b(.*)', batch, re.I | re.S)
		if procedure:
			PROCEDURES[procedure[1]] = procedure[2]
		else:
			db.executescript(re.sub(r'\bint IDENTITY\b', 'INTEGER', batch, flags=re.I))


def sql_type(values):
	kinds = {type(v) for v in values}
	return float if float in kinds else int if int in kinds else str


TYPE_INFO = {int: b'\x26\x08', float: b'\x6d\x08', str: b'\xe7\x40\x1f' + COLLATION}


def value(kind, v):
	if v is None:
		return b'\xff\xff' if kind is str else b'\0'
	if kind is str:
		text = str(v).encode('utf-16le')
		return struct.pack('<H', len(text)) + text
	return b'\x08' + struct.pack('<q' if kind is int else '<d', v)


def run(db, sql, parameters, done_token):
	out = b''
	for statement in sql.replace('SCOPE_IDENTITY()', 'last_insert_rowid()').split(';'):
		assignment = re.match(r'\s*SET @(\w+) = (.*)', statement, re.I | re.S)
		if assignment:
			parameters[assignment[1]] = db.execute('SELECT ' + assignment[2], parameters).fetchone()[0]
		elif statement.strip():
			cursor = db.execute(statement, parameters)
			rows = cursor.fetchall()
			if cursor.description:
				kinds = [sql_type(column) for column in zip(*rows)] or [str] * len(cursor.description)
				out += b'\x81' + struct.pack('<H', len(kinds)) + b''.join(b'\0\0\0\0\x01\0' + TYPE_INFO[kind]
					+ b_varchar(column[0]) for kind, column in zip(kinds, cursor.description))
				out += b''.join(b'\xd1' + b''.join(map(value, kinds, row)) for row in rows)
			out += done(done_token, 0x11, len(rows) if cursor.description else cursor.rowcount)
	return out


def batch(db, request):
	sql = request.decode('utf-16le')
	return run(db, PROCEDURES.get(sql.strip(), sql), {}, 0xFD) + done(0xFD)


def rpc(db, request):
	# a procedure of the schema, or ProcID 10, sp_executesql
	size = struct.unpack_from('<H', request)[0]
	procedure = request[2:4] if size == 0xFFFF else request[2:2 + 2 * size].decode('utf-16le')
	at = 6 if size == 0xFFFF else 4 + 2 * size
	parameters = []
	while at < len(request):
		name = request[at + 1:at + 1 + 2 * request[at]].decode('utf-16le')
		at += 1 + 2 * request[at]
		output, kind = request[at] & 1, request[at + 1]
		if kind == 0xE7:  # NVARCHAR: size, collation, then the length in bytes
			size, at = struct.unpack_from('<H', request, at + 9)[0], at + 11
			v = None if size == 0xFFFF else request[at:at + size].decode('utf-16le')
		else:  # INTN or FLTN: size, then the length
			size, at = request[at + 3], at + 4
			raw = request[at:at + size]
			v = None if not size else int.from_bytes(raw, 'little', signed=True) if kind == 0x26 else struct.unpack('<d', raw)[0]
		at += size % 0xFFFF
		parameters.append((name, output, v))
	named = {name[1:]: v for name, output, v in parameters if name}
	out = run(db, parameters[0][2] if procedure == b'\x0a\0' else PROCEDURES[procedure], named, 0xFF)
	out += b'\x79\0\0\0\0'
	for ordinal, (name, output, v) in enumerate(parameters):
		if output:
			v = named[name[1:]]
			kind = sql_type([v])
			out += b'\xac' + struct.pack('<H', ordinal) + b_varchar(name) + b'\x01\0\0\0\0\0\0' \
				+ TYPE_INFO[kind] + value(kind, v)
	return out + done(0xFE)


def transaction(db, request):
	kind = request[0]
	db.execute({5: 'BEGIN', 7: 'COMMIT', 8: 'ROLLBACK'}[kind])
	descriptor = b'\1\0\0\0\0\0\0\0'
	return (envchange(8, descriptor) if kind == 5 else envchange(kind + 2, b'', descriptor)) + done(0xFD)


class Client(socketserver.StreamRequestHandler):
	def handle(self):
		db = connect()
		message = b''
		while True:
			header = self.rfile.read(8)
			if len(header) < 8:
				return
			message += self.rfile.read(struct.unpack('>H', header[2:4])[0] - 8)
			if not header[1] & 1:  # more packets of this message follow
				continue
			if header[0] == 0x12:  # PRELOGIN: VERSION 11.0, ENCRYPTION not supported
				out = bytes.fromhex('00000b000601001100 01ff 0b0000000000 02')
			elif header[0] == 0x10:  # LOGIN7
				out = envchange(7, COLLATION) + token(0xAD, b'\x01\x74\0\0\x04' + b_varchar('SQLite') + b'\x0b\0\0\0') + done(0xFD)
			else:  # SQL batch, RPC or transaction manager request, after ALL_HEADERS
				try:
					out = {1: batch, 3: rpc, 14: transaction}[header[0]](db, message[struct.unpack_from('<I', message)[0]:])
				except Exception as e:
					out = token(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(str(e))) + str(e).encode('utf-16le')
						+ b_varchar('') * 2 + b'\1\0\0\0') + done(0xFD, 2)
			message = b''
			for at in range(0, len(out), 4088):
				chunk = out[at:at + 4088]
				self.wfile.write(struct.pack('>BBHHBB', 4, at + 4088 >= len(out), 8 + len(chunk), 0, 1, 0) + chunk)


if __name__ == '__main__':
	load(sys.argv[1])
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[2]) if sys.argv[2:] else 1433), Client)
	print('listening on port', server.server_address[1], flush=True)
	server.serve_forever()
