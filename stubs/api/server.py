#!/usr/bin/env python3
"""Stand-in for the elnoza.si connector API and its OAuth sign-in, for machines that can't reach the
real service. Serves on 127.0.0.1:<port> (argument; 0 picks a free one) over the data file beside it
(or the one given as the second argument): one account with its API keys, its subjects (role null =
a subject the account can't see) and their documents. Codes, tokens and what was delivered live in
memory. The one account is signed in at once: authorize answers with a code, no login page."""
import base64, hashlib, json, os, re, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

PREFIX = '/api/connector/omega/v1'
DATA = json.load(open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data.json'), encoding='utf-8'))
lock = threading.Lock()
codes, access, refresh, delivered = {}, {}, {}, set()   # code -> request; token -> expiry; rt -> client_id; (subject, number)


class ApiError(Exception):
    def __init__(self, status, error, description):
        super().__init__(description)
        self.status, self.error, self.description = status, error, description


def s256(verifier):
    return base64.urlsafe_b64encode(hashlib.sha256(verifier.encode('ascii')).digest()).decode().rstrip('=')


def issue(client_id):
    token, rt = secrets.token_urlsafe(24), secrets.token_urlsafe(32)
    access[token] = time.time() + 3600
    refresh[rt] = client_id
    return {'access_token': token, 'refresh_token': rt, 'expires_in': 3600, 'token_type': 'Bearer'}


def txt_line(doc):
    kind = 'OF' if doc['direction'] == 'issued' else 'DF'
    return '\t'.join(['R01', kind, doc['number'], doc['date'], doc['partner'], doc['partner_ico'], doc['base'], doc['vat'], doc['total']])


def export(subject, q):
    mode = q.get('mode', 'invoices')
    if mode not in ('journal', 'invoices'):
        raise ApiError(400, 'invalid_request', 'mode must be journal or invoices')
    want = {'issued'} if q.get('issued', '1') == '1' else set()
    if q.get('received', '1') == '1':
        want.add('received')
    docs = [d for d in subject['documents'] if (subject['id'], d['number']) not in delivered
            and (mode == 'journal' or d['direction'] in want)]
    if not docs:
        return {'batch': '', 'documents': 0, 'txt': ''}
    delivered.update((subject['id'], d['number']) for d in docs)
    lines = ['R00\t' + ('T00' if mode == 'journal' else 'T01')] + [txt_line(d) for d in docs]
    return {'batch': subject['id'] + '-' + secrets.token_hex(4), 'documents': len(docs), 'txt': '\r\n'.join(lines) + '\r\n'}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body=None, location=None):
        data = json.dumps(body, ensure_ascii=False).encode('utf-8') if body is not None else b''
        self.send_response(status)
        if location:
            self.send_header('Location', location)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def base(self):
        return 'http://' + self.headers.get('Host', '127.0.0.1')

    def bearer(self):
        auth = self.headers.get('Authorization', '')
        token = auth[7:] if auth.startswith('Bearer ') else ''
        if token in DATA['account']['api_keys'] or access.get(token, 0) > time.time():
            return token
        raise ApiError(401, 'invalid_token', 'missing, unknown, expired or revoked bearer token')

    def handle_one(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if method == 'POST':
            length = int(self.headers.get('Content-Length') or 0)
            q = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode('utf-8')).items()}
        with lock:
            if method == 'GET' and url.path == '/.well-known/openid-configuration':
                return self.send(200, {'issuer': self.base(), 'authorization_endpoint': self.base() + '/oauth/authorize',
                                       'token_endpoint': self.base() + '/oauth/token', 'revocation_endpoint': self.base() + '/oauth/revoke'})
            if method == 'GET' and url.path == '/oauth/authorize':
                return self.authorize(q)
            if method == 'POST' and url.path == '/oauth/token':
                return self.send(200, self.token(q))
            if method == 'POST' and url.path == '/oauth/revoke':
                refresh.pop(q.get('token', ''), None)
                access.pop(q.get('token', ''), None)
                return self.send(200, {})
            if method == 'GET' and url.path == PREFIX + '/subjects':
                self.bearer()
                return self.send(200, {'subjects': [{k: s[k] for k in ('id', 'name', 'ico', 'role')} for s in DATA['subjects'] if s['role']]})
            m = re.fullmatch(re.escape(PREFIX) + '/subjects/([^/]+)/export', url.path)
            if method == 'GET' and m:
                self.bearer()
                subject = next((s for s in DATA['subjects'] if s['id'] == m.group(1)), None)
                if subject is None:
                    raise ApiError(404, 'not_found', 'unknown subject ' + m.group(1))
                if not subject['role']:
                    raise ApiError(403, 'forbidden', 'the account has no access to subject ' + m.group(1))
                return self.send(200, export(subject, q))
            raise ApiError(404, 'not_found', 'no such endpoint: ' + method + ' ' + url.path)

    def authorize(self, q):
        redirect = q.get('redirect_uri', '')
        if not re.match(r'^http://(127\.0\.0\.1|localhost)(:\d+)?/', redirect):
            raise ApiError(400, 'invalid_request', 'redirect_uri must be a loopback address')
        if q.get('response_type') != 'code' or not q.get('client_id') or not q.get('code_challenge') or q.get('code_challenge_method') != 'S256':
            answer = {'error': 'invalid_request', 'error_description': 'response_type=code, client_id and an S256 code_challenge are required'}
        else:
            code = secrets.token_urlsafe(16)
            codes[code] = {k: q[k] for k in ('client_id', 'redirect_uri', 'code_challenge')}
            answer = {'code': code}
        if 'state' in q:
            answer['state'] = q['state']
        self.send(302, location=redirect + ('&' if '?' in redirect else '?') + urlencode(answer))

    def token(self, q):
        grant = q.get('grant_type')
        if grant == 'authorization_code':
            req = codes.pop(q.get('code', ''), None)
            if (req is None or req['redirect_uri'] != q.get('redirect_uri') or req['client_id'] != q.get('client_id')
                    or s256(q.get('code_verifier', '')) != req['code_challenge']):
                raise ApiError(400, 'invalid_grant', 'the code is unknown, used, or does not match the request')
            return issue(req['client_id'])
        if grant == 'refresh_token':
            rt = q.get('refresh_token', '')
            if refresh.get(rt) is None or refresh[rt] != q.get('client_id'):
                raise ApiError(400, 'invalid_grant', 'the refresh token is unknown, revoked or used')
            return issue(refresh.pop(rt))
        raise ApiError(400, 'unsupported_grant_type', 'grant_type must be authorization_code or refresh_token')

    def run(self, method):
        try:
            self.handle_one(method)
        except ApiError as e:
            self.send(e.status, {'error': e.error, 'error_description': e.description})

    def do_GET(self):
        self.run('GET')

    def do_POST(self):
        self.run('POST')

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (self.log_date_time_string(), fmt % args))


server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler)
print('listening on http://127.0.0.1:%d' % server.server_port, flush=True)
server.serve_forever()
