# SMTP サーバーの代替 (スタブ)。aiosmtpd で localhost に立ち、STARTTLS と AUTH を求める。
# AUTH は src/sendo/SendO.ini の MailUser/MailPass だけを通し、受けたメールは
# 1 通 1 ファイルで stubs/run/mail/ に置く (先頭の X-Envelope-To: に BCC を含む宛先)。
# 起動: /usr/bin/python3 stubs/smtpd.py (stubs/run/cert.pem と key.pem が要る)
import configparser
import os
import ssl
import itertools
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword

HERE = os.path.dirname(os.path.abspath(__file__))
RUN = os.path.join(HERE, "run")
MAIL = os.path.join(RUN, "mail")

ini = configparser.ConfigParser(interpolation=None)
ini.read(os.path.join(HERE, "..", "src", "sendo", "SendO.ini"), encoding="utf-8")
setting = ini["setting"]
USER = setting["MailUser"].encode()
PASS = setting["MailPass"].encode()


def authenticate(server, session, envelope, mechanism, data):
    ok = isinstance(data, LoginPassword) and data.login == USER and data.password == PASS
    return AuthResult(success=ok, handled=False)


class CaseInsensitiveAuth(SMTP):
    # .NET の SmtpClient は "AUTH login" と小文字で送る (機構名は大小を区別しない: RFC 4954)
    async def smtp_AUTH(self, arg):
        mechanism, _, rest = (arg or "").partition(" ")
        return await super().smtp_AUTH((mechanism.upper() + " " + rest).strip())


class AuthController(Controller):
    def factory(self):
        return CaseInsensitiveAuth(self.handler, **self.SMTP_kwargs)


class Handler:
    # handle_DATA はサーバーのイベントループ 1 本で動くので、番号に排他は要らない
    count = itertools.count(1)

    async def handle_DATA(self, server, session, envelope):
        name = "%s-%d-%d.eml" % (time.strftime("%Y%m%d%H%M%S"), os.getpid(), next(self.count))
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))
        with open(os.path.join(MAIL, name), "wb") as f:
            f.write(head.encode() + envelope.original_content)
        return "250 Message accepted for delivery"


os.makedirs(MAIL, exist_ok=True)
tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(os.path.join(RUN, "cert.pem"), os.path.join(RUN, "key.pem"))
controller = AuthController(Handler(), hostname="localhost", port=int(setting["MailServerPort"]),
                        tls_context=tls, require_starttls=True, auth_required=True,
                        authenticator=authenticate)
controller.start()
print("smtpd listening on localhost:%s, mail in %s" % (setting["MailServerPort"], MAIL), flush=True)
threading.Event().wait()
