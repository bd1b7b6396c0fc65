#!/usr/bin/env python3
# Stand-in content of the application's databases, written as psql input for one of them:
#   content.py rw                      the read-write database: database_name_v, systable, qlink_error
#   content.py DBNAME YYYYMMDD N APP   a read-only one: dual, loader_files_v with bin/APP and
#                                      N data files, loader_exec_v
# Values go in as COPY data; each file's CRC-32 is computed here from its bytes.
import sys, zlib


def copy(table, columns, rows):
    print('COPY %s (%s) FROM STDIN;' % (table, ', '.join(columns)))
    for row in rows:
        print('\t'.join(value.replace('\\', '\\\\') for value in row))
    print('\\.')


if sys.argv[1] == 'rw':
    print('CREATE TABLE database_name (name varchar(64));')
    print('CREATE VIEW database_name_v AS SELECT name FROM database_name;')
    print('CREATE TABLE systable (tname varchar(64));')
    print('CREATE TABLE qlink_error (resname varchar(64), params varchar(256));')
    copy('database_name', ['name'], [['demo_20261201']])
    copy('systable', ['tname'], [['QLINK_ERROR']])
    copy('qlink_error', ['resname', 'params'], [['UpdateNoticeMessage', '1 December 2026'], ['NoSuchMessage', 'a,b']])
    sys.exit(0)

name, day, count, app = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4]
files = [('demoapp.exe', 'bin/', open(app, 'rb').read()),
         ('readme.txt', 'data/', ('Demo application, online update of %s\n' % day).encode())]
files += [('part%02d.csv' % i, 'data/', ('part,%d,%s\n' % (i, day)).encode()) for i in range(1, count)]
print('CREATE TABLE dual (increment varchar(32));')
print('CREATE TABLE loader_files_v (file_name varchar(128), subdir varchar(128), crc varchar(8), object bytea);')
print('CREATE TABLE loader_exec_v (command varchar(256));')
copy('dual', ['increment'], [['demo' + day]])
copy('loader_files_v', ['file_name', 'subdir', 'crc', 'object'],
     [[f, d, '%08x' % zlib.crc32(data), '\\x' + data.hex()] for f, d, data in files])
copy('loader_exec_v', ['command'], [['demoapp.exe 2 ' + name]])
