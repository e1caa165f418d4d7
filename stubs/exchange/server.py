#!/usr/bin/env python3
"""A stand-in for an Exchange server's EWS endpoint, for Rendario.Mail's tests and example; not an Exchange server."""
import argparse, base64, os, ssl, subprocess, uuid
import xml.etree.ElementTree as ET
from email.message import EmailMessage
from email.utils import formataddr
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NS = {'m': 'http://schemas.microsoft.com/exchange/services/2006/messages',
      't': 'http://schemas.microsoft.com/exchange/services/2006/types', 's': 'http://schemas.xmlsoap.org/soap/envelope/'}
NOT_FOUND = 'ErrorItemNotFound', 'The specified object was not found in the store.'
drafts = {}


def answer(op, code, text='', body=''):
    text = text and f'<m:MessageText>{text}</m:MessageText>'
    return (f'<m:{op}ResponseMessage ResponseClass="{"Success" if code == "NoError" else "Error"}">'
            f'{text}<m:ResponseCode>{code}</m:ResponseCode>{body}</m:{op}ResponseMessage>')


def deliver(message, files):
    mail = EmailMessage()
    mail['From'] = args.user or 'anonymous'
    mail['To'] = ', '.join(formataddr((box.findtext('t:Name', '', NS), box.findtext('t:EmailAddress', '', NS)))
                           for box in message.iterfind('t:ToRecipients/t:Mailbox', NS))
    mail['Subject'] = message.findtext('t:Subject', '', NS)
    body = message.find('t:Body', NS)
    mail.set_content(body.text or '', subtype='html' if body.get('BodyType') == 'HTML' else 'plain')
    for name, data in files:
        mail.add_attachment(data, maintype='application', subtype='octet-stream', filename=name)
    with open(os.path.join(args.maildrop, uuid.uuid4().hex + '.eml'), 'wb') as eml:
        eml.write(bytes(mail))
    print(f'delivered "{mail["Subject"]}" to {mail["To"]}', flush=True)


def create_item(request):
    for message in request.find('m:Items', NS):
        if not message.findall('t:ToRecipients/t:Mailbox', NS):
            yield 'ErrorInvalidRecipients', 'At least one recipient is required but none were found.'
        elif request.get('MessageDisposition') == 'SaveOnly':
            item_id, key = uuid.uuid4().hex, uuid.uuid4().hex
            drafts[item_id] = {'key': key, 'message': message, 'files': []}
            yield 'NoError', '', f'<m:Items><t:Message><t:ItemId Id="{item_id}" ChangeKey="{key}"/></t:Message></m:Items>'
        else:
            deliver(message, [])
            yield 'NoError', '', '<m:Items/>'


def create_attachment(request):
    item_id = request.find('m:ParentItemId', NS).get('Id')
    if item_id not in drafts:
        yield NOT_FOUND
        return
    draft = drafts[item_id]
    draft['key'] = uuid.uuid4().hex
    for file in request.find('m:Attachments', NS):
        draft['files'].append((file.findtext('t:Name', '', NS), base64.b64decode(file.findtext('t:Content', '', NS))))
        yield 'NoError', '', (f'<m:Attachments><t:FileAttachment><t:AttachmentId Id="{uuid.uuid4().hex}" '
                              f'RootItemId="{item_id}" RootItemChangeKey="{draft["key"]}"/></t:FileAttachment></m:Attachments>')


def send_item(request):
    for item in request.find('m:ItemIds', NS):
        draft = drafts.get(item.get('Id'))
        if not draft:
            yield NOT_FOUND
        elif item.get('ChangeKey') != draft['key']:
            yield 'ErrorStaleObject', 'The change key is not the current one.'
        else:
            deliver(drafts.pop(item.get('Id'))['message'], draft['files'])
            yield 'NoError',


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        data = self.rfile.read(int(self.headers['Content-Length']))
        if args.user and self.headers.get('Authorization') != 'Basic ' + base64.b64encode(f'{args.user}:{args.password}'.encode()).decode():
            return self.reply(401, '', 'WWW-Authenticate', 'Basic realm="EWS"')
        request = ET.fromstring(data).find('s:Body', NS)[0]
        op = request.tag.split('}')[1]
        results = {'CreateItem': create_item, 'CreateAttachment': create_attachment, 'SendItem': send_item}[op](request)
        answers = ''.join(answer(op, *result) for result in results)
        self.reply(200, f'<s:Envelope xmlns:s="{NS["s"]}" xmlns:m="{NS["m"]}" xmlns:t="{NS["t"]}"><s:Body><m:{op}Response>'
                   f'<m:ResponseMessages>{answers}</m:ResponseMessages></m:{op}Response></s:Body></s:Envelope>',
                   'Content-Type', 'text/xml; charset=utf-8')

    def reply(self, status, text, header, value):
        data = text.encode()
        self.send_response(status)
        self.send_header(header, value)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


parser = argparse.ArgumentParser(description=__doc__)
for option in '--port', '--maildrop', '--user', '--password':
    parser.add_argument(option)
args = parser.parse_args()
cert, key = (os.path.join(os.path.dirname(os.path.abspath(__file__)), name) for name in ('cert.pem', 'key.pem'))
if not os.path.exists(cert):  # with a subject of its own, as Mono finds trusted certificates by subject
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '999',
                    '-subj', f'/CN=localhost/O={uuid.uuid4().hex}', '-addext', 'subjectAltName=DNS:localhost', '-keyout', key, '-out', cert], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
os.makedirs(args.maildrop, exist_ok=True)
server = ThreadingHTTPServer(('localhost', int(args.port)), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f'listening on https://localhost:{server.server_address[1]}/EWS/Exchange.asmx', flush=True)
server.serve_forever()
