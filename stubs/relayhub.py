#!/usr/bin/env python3
"""Stand-in for the relay registration service (relayhub.example), which cannot be reached here.

Sign-in, email and service registrations, service bus namespaces, relay and version info, kept in
memory. apir.json's apirApi points at http://127.0.0.1:PORT/api/.

    python3 stubs/relayhub.py --port 8090 --user ann:pw --relay http://127.0.0.1:9000/ --latest 2.0
"""
import argparse
import json
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

options = None
tokens = set()
keys = {}        # email -> apirKey
services = {}    # serviceKey -> (serviceName, apirKey)
namespaces = {}  # apirKey -> (serviceBusAddress, issuerSecret)


def version(text):
    return tuple(int(part) for part in text.split('.') if part.isdigit())


class Hub(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlparse(self.path)
        query = {name: values[0] for name, values in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        route = url.path.split('/api/', 1)[-1]
        if route == 'Account/Authenticate':
            login = json.loads(body or b'{}')
            if '%s:%s' % (login.get('usernameOrEmailAddress'), login.get('password')) != options.user:
                return self.reply(False, error='Invalid user name or password')
            token = uuid.uuid4().hex
            tokens.add(token)
            return self.reply(True, token)
        authorization = self.headers.get('Authorization')
        if authorization and authorization[len('Bearer '):] not in tokens:
            return self.reply(False, error='Unauthorized', status=401)
        call = route.rsplit('/', 1)[-1]
        if call == 'RegisterEmail' and '@' not in query.get('email', ''):
            return self.reply(False, error='Invalid email address')
        if call == 'RegisterEmail':
            return self.reply(True, keys.setdefault(query.get('email'), str(uuid.uuid4())))
        if call == 'GetVersionInfo':
            older = version(query.get('version', '0')) < version(options.latest)
            message = 'apir %s is available' % options.latest if older else ''
            return self.reply(True, {'latestVersion': options.latest, 'serverMessage': message})
        if call == 'GetRelayInfo':
            if query.get('serviceKey') not in services:
                return self.reply(False, error='Unknown service key')
            name, apir_key = services[query['serviceKey']]
            address, secret = namespaces.get(apir_key, (options.relay, ''))
            return self.reply(True, {'serviceBusAddress': address, 'issuerSecret': secret, 'serviceName': name, 'serverMessage': None})
        if query.get('apirKey') not in keys.values():
            return self.reply(False, error='Unknown apirKey')
        if call == 'RegisterService':
            key = str(uuid.uuid4())
            services[key] = (query.get('serviceName'), query['apirKey'])
            return self.reply(True, key)
        if call == 'AddServiceBusNameSpace':
            namespaces[query['apirKey']] = (query.get('serviceBusAddress'), query.get('issuerSecret'))
            return self.reply(True, 'ok')
        self.reply(False, error='Unknown call', status=404)

    def reply(self, success, result=None, error=None, status=200):
        data = json.dumps({'success': success, 'result': result, 'error': error and {'code': status, 'message': error},
                           'unAuthorizedRequest': status == 401}).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description='relay registration service stand-in')
    parser.add_argument('--port', type=int, default=8090)
    parser.add_argument('--user', default='admin:admin', help='the one account, name:password')
    parser.add_argument('--relay', default='http://127.0.0.1:9000/', help='the relay address handed out')
    parser.add_argument('--latest', default='1.0', help='the latest apir version')
    options = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', options.port), Hub)
    print('relayhub.py listening on 127.0.0.1:%d' % options.port, flush=True)
    server.serve_forever()
