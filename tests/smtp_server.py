"""Test helper: a real SMTP server on loopback (aiosmtpd's Controller with the Mailbox handler),
with STARTTLS and a login. Usage: smtp_server.py DIR USER PASSWORD. Makes a certificate for
localhost in DIR and has Mono trust it under HOME=DIR, prints the port, serves until its input
closes, then prints each stored mail as a JSON line with its subject and HTML body."""
import email, email.policy, json, mailbox, os, socket, ssl, subprocess, sys
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

home, user, password = sys.argv[1:4]
cert, key = os.path.join(home, "cert.pem"), os.path.join(home, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True, env=dict(os.environ, HOME=home))
# Mono's SmtpClient speaks TLS 1.0 only.
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(cert, key)


def authenticator(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login == user.encode() and auth_data.password == password.encode())


with socket.socket() as s:
    s.bind(("127.0.0.1", 0))
    port = s.getsockname()[1]
maildir = os.path.join(home, "mail")
controller = Controller(Mailbox(maildir), hostname="127.0.0.1", port=port, tls_context=context, authenticator=authenticator)
controller.start()
print(port, flush=True)
sys.stdin.read()
controller.stop()
for raw in mailbox.Maildir(maildir):
    msg = email.message_from_bytes(raw.as_bytes(), policy=email.policy.default)
    print(json.dumps({"from": msg["from"], "to": msg["to"], "subject": msg["subject"],
                      "html": msg.get_body(("html",)).get_content()}), flush=True)
