#!/usr/bin/env python3
"""Stand-in for the data service that DNN3DSelect talks to. The real service drives the camera
and the lidar; this one holds a few datasets in memory and computes each one's picture and point
cloud from its camera and labels, so that the program's data jobs run against it.

    python3 stubs/data_service.py --port PORT --password PASSWORD --cert-dir DIR

It makes in DIR, unless they are there, a root certificate and a certificate for localhost
signed directly by that root, serves HTTPS on 127.0.0.1:PORT sending both, and prints the
root's SHA-1 thumbprint (the program's RootCACertThumbprint setting) once it listens.
"""
import argparse
import base64
import hashlib
import json
import math
import os
import re
import ssl
import struct
import subprocess
import threading
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

FILTERS = ['wind', 'precipitation', 'fog', 'data_set_type', 'orchard_type', 'fruit_type',
           'time_of_day', 'fruit_color', 'label']
METADATA_FIELDS = FILTERS[:-1]
LABEL_FIELDS = ['caption', 'x', 'y', 'z', 'width', 'height', 'depth', 'vin_ax', 'vin_ay',
                'vout_ax', 'vout_ay']
PICTURE_SIZE = (160, 120)
GRID = (24, 18)
DEPTHS = [1.0, 1.5, 2.0, 3.0, 4.0]

lock = threading.Lock()
datasets = {}
state = {'next_id': 1, 'next_label_id': 1, 'exposure_time': 0.005, 'authorization': None}


def label(caption, x, y, z, width, height, depth, vin=(0.0, 0.0), vout=(0.0, 0.0)):
    return {'caption': caption, 'x': x, 'y': y, 'z': z, 'width': width, 'height': height,
            'depth': depth, 'vin_ax': vin[0], 'vin_ay': vin[1], 'vout_ax': vout[0], 'vout_ay': vout[1]}


def add_dataset(metadata=None, labels=(), camera=(0.0, 0.0, 0.0, 0.0, 0.0)):
    entry_id = state['next_id']
    state['next_id'] += 1
    meta = {'data_set_type': 'UNKNOWN', 'sensors_set': 0, 'camera_sensor': 'UNKNOWN',
            'camera_focal_length': 5.0, 'lidar_type': 'UNKNOWN', 'wind': 'NONE', 'fog': 'NONE',
            'precipitation': 'NONE', 'time_of_day': 'UNKNOWN', 'orchard_type': 'UNKNOWN',
            'fruit_type': 'UNKNOWN', 'fruit_color': 'UNKNOWN',
            'camera_pos': dict(zip(['x', 'y', 'z', 'angle_x', 'angle_y'], camera)),
            'camera_fov': {'horizontal': 60.0, 'vertical': 45.0}}
    meta.update(metadata or {})
    datasets[entry_id] = {'entry_id': entry_id, 'metadata': meta, 'labels': [], 'images': 1,
                          'point_clouds': 1}
    set_labels(datasets[entry_id], list(labels))
    return datasets[entry_id]


def set_labels(dataset, labels):
    stored = []
    for posted in labels:
        item = {key: posted[key] for key in LABEL_FIELDS}
        item['id'] = int(posted.get('id', 0))
        if item['id'] == 0:
            item['id'] = state['next_label_id']
        state['next_label_id'] = max(state['next_label_id'], item['id'] + 1)
        stored.append(item)
    dataset['labels'] = stored


def seed():
    add_dataset({'data_set_type': 'TRAIN', 'camera_sensor': 'RGB-1280', 'lidar_type': 'SCAN-16',
                 'wind': 'LIGHT', 'time_of_day': 'MORNING', 'orchard_type': 'APPLE',
                 'fruit_type': 'APPLE', 'fruit_color': 'RED', 'sensors_set': 1},
                [label('apple', 0.2, 0.3, 1.4, 0.2, 0.25, 0.3, (10.0, 5.0), (-20.0, 30.0)),
                 label('apple', 0.6, 0.5, 2.8, 0.15, 0.2, 0.4)],
                (0.0, 0.2, 0.0, 5.0, 0.0))
    add_dataset({'data_set_type': 'VALIDATION', 'camera_sensor': 'RGB-1280', 'lidar_type': 'SCAN-16',
                 'wind': 'MODERATE', 'precipitation': 'LIGHT', 'fog': 'LIGHT', 'time_of_day': 'NOON',
                 'orchard_type': 'PEAR', 'fruit_type': 'PEAR', 'fruit_color': 'GREEN', 'sensors_set': 1},
                [label('pear', 0.4, 0.4, 1.9, 0.2, 0.2, 0.3), label('leaf', 0.1, 0.1, 0.9, 0.3, 0.2, 0.3)],
                (0.1, 0.0, 0.0, 0.0, -5.0))
    add_dataset({'data_set_type': 'TEST', 'camera_sensor': 'RGB-640', 'lidar_type': 'SCAN-32',
                 'wind': 'NONE', 'precipitation': 'HEAVY', 'fog': 'DENSE', 'time_of_day': 'EVENING',
                 'orchard_type': 'APPLE', 'fruit_type': 'APPLE', 'fruit_color': 'YELLOW', 'sensors_set': 2},
                [label('apple', 0.45, 0.2, 3.8, 0.25, 0.3, 0.5, (0.0, 90.0), (45.0, -90.0))])


def colour(dataset, u, v):
    """The picture's colour at the image fractions (u, v): label boxes over sky and ground."""
    for item in dataset['labels']:
        if item['x'] <= u <= item['x'] + item['width'] and item['y'] <= v <= item['y'] + item['height']:
            tint = zlib.crc32(item['caption'].encode())
            return (tint >> 16) & 255, (tint >> 8) & 255, tint & 255
    shade = dataset['entry_id'] * 37 % 64
    if v < 0.5:
        return 90 + shade, 150 + int(100 * v), 240 - shade
    return 60 + shade, 80 + int(120 * (1 - v)), 40


def picture(dataset):
    width, height = PICTURE_SIZE
    rows = b''.join(b'\0' + b''.join(bytes(colour(dataset, (x + 0.5) / width, (y + 0.5) / height))
                                     for x in range(width)) for y in range(height))

    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def point_cloud(dataset, palette):
    """Points through the camera's field of view at several depths, as the program's Cast3DPoint
    projects them back: each keeps the picture's colour at its place, or with the palette a colour
    for its depth. Format "PCLD", count, then x, y, z (doubles) and a 0xRRGGBB colour."""
    meta = dataset['metadata']
    cam, fov = meta['camera_pos'], meta['camera_fov']
    tan_h = math.tan(math.radians(fov['horizontal'] / 2))
    tan_v = math.tan(math.radians(fov['vertical'] / 2))
    points = []
    for depth in DEPTHS:
        for i in range(GRID[0]):
            for j in range(GRID[1]):
                u, v = (i + 0.5) / GRID[0], (j + 0.5) / GRID[1]
                angle_h = math.atan((u - 0.5) * 2 * tan_h) + math.radians(cam['angle_x'])
                angle_v = math.radians(cam['angle_y']) - math.atan((v - 0.5) * 2 * tan_v)
                if palette:
                    t = (depth - DEPTHS[0]) / (DEPTHS[-1] - DEPTHS[0])
                    rgb = int(255 * (1 - t)), 64, int(255 * t)
                else:
                    rgb = colour(dataset, u, v)
                points.append(struct.pack('<dddI', cam['x'] + depth * math.tan(angle_h),
                                          cam['y'] + depth * math.tan(angle_v), cam['z'] + depth,
                                          rgb[0] << 16 | rgb[1] << 8 | rgb[2]))
    return b'PCLD' + struct.pack('<I', len(points)) + b''.join(points)


def find(query):
    # Values are joined by ';' and each is URL-encoded, so the query is split before it is decoded.
    pairs = [part.partition('=') for part in query.split('&') if part]
    wanted = [(unquote(name), [unquote(value) for value in values.split(';')]) for name, _, values in pairs]
    found = []
    for entry_id, dataset in sorted(datasets.items()):
        have = {name: [dataset['metadata'].get(name)] for name in METADATA_FIELDS}
        have['label'] = [item['caption'] for item in dataset['labels']]
        if all(set(have.get(name, [])) & set(values) for name, values in wanted):
            found.append(entry_id)
    return found


def filters():
    result = []
    for name in FILTERS:
        if name == 'label':
            values = {item['caption'] for d in datasets.values() for item in d['labels']}
        else:
            values = {d['metadata'][name] for d in datasets.values()}
        result.append({'name': name, 'type': 'str', 'values': sorted(values)})
    return result


def delete(entry_id):
    del datasets[entry_id]
    before = [other for other in datasets if other < entry_id]
    return datasets[max(before or datasets, default=0)]


def update_metadata(dataset, body):
    for name in METADATA_FIELDS:
        dataset['metadata'][name] = str(body[name])
    return {}


def exposure_time(body):
    if body is not None:
        state['exposure_time'] = float(body['value'])
    return {'value': state['exposure_time']}


# (method, path pattern, authenticated, action taking the matched dataset or nothing)
ROUTES = [
    ('GET', r'data_set/last', False, lambda q, b: datasets[max(datasets, default=0)]),
    ('GET', r'data_set/new', True, lambda q, b: add_dataset()),
    ('GET', r'data_set/filters', False, lambda q, b: filters()),
    ('GET', r'data_set/find', False, lambda q, b: find(q)),
    ('GET', r'data_set/(\d+)', False, lambda d, q, b: d),
    ('GET', r'data_set/(\d+)/image/\d+(?:/yolo)?', False, lambda d, q, b: picture(d)),
    ('GET', r'data_set/(\d+)/data/\d+', False, lambda d, q, b: point_cloud(d, False)),
    ('GET', r'data_set/(\d+)/data/\d+/palette', False, lambda d, q, b: point_cloud(d, True)),
    ('GET', r'data_set/(\d+)/delete', True, lambda d, q, b: delete(d['entry_id'])),
    ('POST', r'data_set/(\d+)/labels', True, lambda d, q, b: set_labels(d, b) or {}),
    ('POST', r'data_set/(\d+)/metadata', True, lambda d, q, b: update_metadata(d, b)),
    ('GET', r'settings/exposure_time', False, lambda q, b: exposure_time(None)),
    ('POST', r'settings/exposure_time', True, lambda q, b: exposure_time(b)),
]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')

    def route(self, method):
        url = urlsplit(self.path)
        body = None
        if method == 'POST':
            body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        for verb, pattern, authenticated, action in ROUTES:
            match = re.fullmatch(pattern, url.path.strip('/'))
            if verb != method or not match:
                continue
            if authenticated and self.headers.get('Authorization') != state['authorization']:
                return self.reply(401, {'error': 'unauthorized'})
            with lock:
                try:
                    args = [datasets[int(match.group(1))]] if match.groups() else []
                    return self.reply(200, action(*args, url.query, json.loads(body) if body else None))
                except KeyError:
                    return self.reply(404, {'error': 'not found'})
                except (ValueError, TypeError, AttributeError):
                    return self.reply(400, {'error': 'bad request'})
        self.reply(404, {'error': 'not found'})

    def reply(self, status, payload):
        if isinstance(payload, bytes):
            kind = 'image/png' if payload.startswith(b'\x89PNG') else 'application/octet-stream'
        else:
            kind, payload = 'application/json', json.dumps(payload, sort_keys=True).encode()
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, format, *args):
        pass


def certificates(folder):
    """Root and localhost certificates, made with openssl unless the folder holds them."""
    os.makedirs(folder, exist_ok=True)
    path = lambda name: os.path.join(folder, name)
    if not os.path.exists(path('chain.pem')):
        def openssl(*args):
            subprocess.run(['openssl', *args], check=True, capture_output=True)
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=Data service test root',
                '-keyout', path('root.key'), '-out', path('root.pem'),
                '-addext', 'basicConstraints=critical,CA:TRUE', '-addext', 'keyUsage=critical,keyCertSign,cRLSign')
        openssl('req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=localhost',
                '-keyout', path('localhost.key'), '-out', path('localhost.csr'))
        with open(path('localhost.ext'), 'w') as ext:
            ext.write('subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n'
                      'keyUsage=critical,digitalSignature,keyEncipherment\n')
        openssl('x509', '-req', '-in', path('localhost.csr'), '-CA', path('root.pem'), '-CAkey', path('root.key'),
                '-CAcreateserial', '-days', '3650', '-extfile', path('localhost.ext'), '-out', path('localhost.pem'))
        with open(path('chain.pem'), 'w') as chain:
            chain.write(open(path('localhost.pem')).read() + open(path('root.pem')).read())
    root = ssl.PEM_cert_to_DER_cert(open(path('root.pem')).read())
    return path('chain.pem'), path('localhost.key'), hashlib.sha1(root).hexdigest().upper()


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--password', required=True)
    parser.add_argument('--cert-dir', required=True)
    options = parser.parse_args()

    secret = hashlib.sha256(options.password.encode()).hexdigest()
    state['authorization'] = 'Basic ' + base64.b64encode(('dnn_superuser:' + secret).encode()).decode()
    seed()

    chain, key, thumbprint = certificates(options.cert_dir)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(chain, key)
    server = ThreadingHTTPServer(('127.0.0.1', options.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(thumbprint, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
