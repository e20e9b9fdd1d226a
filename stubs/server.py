#!/usr/bin/env python3
"""Stand-in for the game's web server: the launcher API (manifest, status, login) and the
downloads, on 127.0.0.1. Accounts, characters, servers and news come from server.json, read on
every request, so it can be edited while the server runs (the advertised launcher version too)."""
import argparse, hashlib, json, os, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote

HERE = os.path.dirname(os.path.abspath(__file__))
MAX_FAILURES, FAILURE_WINDOW = 5, 300
failures = {}      # user -> times of recent wrong passwords
hashes = {}        # file -> SHA-256, taken once, as a real server publishes it with the release
lock = threading.Lock()


def sha256(path):
    with lock:
        if path not in hashes:
            with open(path, 'rb') as f:
                hashes[path] = hashlib.sha256(f.read()).hexdigest()
        return hashes[path]


class Handler(BaseHTTPRequestHandler):
    def data(self):
        with open(self.server.data_path, encoding='utf-8') as f:
            return json.load(f)

    def send_json(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        d = self.data()
        files = {'/download/launcher.exe': d['launcherFile'], '/download/flashplayer.exe': d['flashFile']}
        if self.path == '/api/launcher/manifest':
            self.send_json(200, {
                'launcher': {'version': d['launcherVersion'], 'url': '/download/launcher.exe',
                             'sha256': sha256(os.path.join(HERE, d['launcherFile']))},
                'flash': {'url': '/download/flashplayer.exe', 'sha256': sha256(os.path.join(HERE, d['flashFile']))},
                'discord': {'appId': d['discordAppId']},
                'news': d['news']})
        elif self.path == '/api/launcher/status':
            self.send_json(200, {'servers': [{'name': s['name'], 'online': s['online']} for s in d['servers']],
                                 'accounts': len(d['accounts'])})
        elif self.path in files:
            with open(os.path.join(HERE, files[self.path]), 'rb') as f:
                body = f.read()
            self.send_response(200)
            self.send_header('Content-Type', 'application/octet-stream')
            self.send_header('Content-Length', str(len(body)))
            self.end_headers()
            self.wfile.write(body)
        else:
            self.send_json(404, {'ok': False, 'error': 'Página não encontrada.'})

    def do_POST(self):
        if self.path != '/api/launcher/login':
            return self.send_json(404, {'ok': False, 'error': 'Página não encontrada.'})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        except ValueError:
            return self.send_json(400, {'ok': False, 'error': 'Pedido inválido.'})
        user, password = str(body.get('userName', '')), str(body.get('password', ''))
        d, now = self.data(), time.time()
        with lock:
            recent = [t for t in failures.get(user.lower(), []) if now - t < FAILURE_WINDOW]
            failures[user.lower()] = recent
        if len(recent) >= MAX_FAILURES:
            return self.send_json(429, {'ok': False, 'error': 'Muitas tentativas. Aguarde alguns minutos.'})
        acc = next((a for a in d['accounts'] if a['userName'].lower() == user.lower()), None)
        if acc is None or acc['password'] != password:
            with lock:
                failures[user.lower()].append(now)
            return self.send_json(401, {'ok': False, 'error': 'Usuário ou senha incorretos.'})
        with lock:
            failures.pop(user.lower(), None)
        base = 'http://' + self.headers.get('Host', 'localhost')
        servers = []
        for s in d['servers']:
            ch = acc['characters'].get(str(s['id']))
            # A fresh key on every login, as the game client's address is good for one session.
            play = '%s/jogo/%d?user=%s&key=%s' % (base, s['id'], quote(acc['userName']), secrets.token_hex(8)) \
                if ch and s['online'] else ''
            servers.append({'id': s['id'], 'name': s['name'], 'character': ch['name'] if ch else '',
                            'level': ch['level'] if ch else 0, 'online': s['online'], 'play': play})
        self.send_json(200, {'ok': True, 'userName': acc['userName'], 'servers': servers})

    def log_message(self, fmt, *args):
        print('%s %s' % (self.log_date_time_string(), fmt % args), flush=True)


if __name__ == '__main__':
    ap = argparse.ArgumentParser(description=__doc__)
    ap.add_argument('--port', type=int, default=8765)
    ap.add_argument('--data', default=os.path.join(HERE, 'server.json'))
    a = ap.parse_args()
    srv = ThreadingHTTPServer(('127.0.0.1', a.port), Handler)
    srv.data_path = a.data
    print('servidor de teste em http://127.0.0.1:%d' % a.port, flush=True)
    srv.serve_forever()
