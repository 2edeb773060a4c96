#!/usr/bin/env python3
# A stand-in for www.youtube.com, which can't be reached from here. The window reaches it through the
# http_proxy setting, so requests arrive with whole addresses. Start: python3 stubs/youtube.py PORT FOLDER
# The videos are FOLDER's ID.flv files, those under FOLDER/restricted/ age-restricted; the first line of
# ID.txt beside an FLV is its title. /login stands in for the sign-in service: any non-empty name and password.
import hashlib, hmac, html, os, secrets, sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SECRET = secrets.token_bytes(16)
FOLDER = sys.argv[2]
sessions = set()


def sign(what):
    return hmac.new(SECRET, what.encode(), hashlib.sha256).hexdigest()[:24]


def find(video_id):
    for restricted, folder in ((False, FOLDER), (True, os.path.join(FOLDER, 'restricted'))):
        path = os.path.join(folder, video_id + '.flv')
        if video_id and os.path.isfile(path):
            return path, restricted
    return None, False


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body=b'', headers=()):
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def redirect(self, to, cookies=()):
        self.send(302, headers=[('Location', to)] + [('Set-Cookie', c + '; Path=/') for c in cookies])

    def cookies(self):
        cookies = SimpleCookie(self.headers.get('Cookie', ''))
        return cookies, cookies['LOGIN_INFO'].value if 'LOGIN_INFO' in cookies else ''

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        path, restricted = find(query.get('v') or query.get('video_id', ''))
        if path is None:
            return self.send(404, b'No such video')
        video_id = os.path.basename(path)[:-4]
        if url.path == '/get_video':
            if not hmac.compare_digest(query.get('t', ''), sign(video_id)):
                return self.send(403, b'Bad token')
            with open(path, 'rb') as flv:
                return self.send(200, flv.read(), [('Content-Type', 'video/x-flv')])
        if url.path != '/watch':
            return self.send(404, b'Not found')
        cookies, session = self.cookies()
        if restricted and not (session in sessions and 'is_adult' in cookies
                               and hmac.compare_digest(cookies['is_adult'].value, sign('adult' + session))):
            page = '<p>This video may be inappropriate for some users. Please verify your age by logging in.</p>'
        else:
            title = video_id
            if os.path.isfile(path[:-4] + '.txt'):
                with open(path[:-4] + '.txt', encoding='utf-8') as txt:
                    title = txt.readline().strip() or video_id
            page = ('<h1 id="video_title">%s</h1>\n<script>var swfArgs = "video_id=%s&l=%d&t=%s&fmt=flv";</script>'
                    % (html.escape(title, False), video_id, os.path.getsize(path), sign(video_id)))
        self.send(200, ('<html><body>%s</body></html>' % page).encode(), [('Content-Type', 'text/html; charset=utf-8')])

    def do_POST(self):
        url = urlsplit(self.path)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode()).items()}
        next_url = form.get('next_url', '/')
        if url.path == '/login':
            if not (form.get('username') and form.get('password')):
                return self.send(200, b'<p>Please enter your username and password.</p>')
            session = secrets.token_hex(12)
            sessions.add(session)
            return self.redirect(next_url, ['LOGIN_INFO=' + session])
        if url.path == '/verify_age':
            cookies, session = self.cookies()
            if session not in sessions:
                return self.send(200, b'<p>Please confirm your age by logging in.</p>')
            return self.redirect(next_url, ['is_adult=' + sign('adult' + session)])
        self.send(404, b'Not found')


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
