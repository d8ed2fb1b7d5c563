#!/usr/bin/env python3
# A plain stand-in for the IxsaLio licence/account/update server, which cannot be had here.
# It never issues a licence key: /activate, /trial, /redeem and /account/license always refuse.
# Accounts, tokens, profiles, backups, scores, pings and NPS answers are kept in the --data folder.
# It also answers the network tests pointed at this machine (IXSALIO_PROBE): the speed test's
# /__down and /__up, and DNS queries over UDP (--dns-port). Python 3 standard library only.
#
#   python3 stubs/server.py --port 8777 --data /tmp/ixsalio-server [--offer-update 9.9.9] [--dns-port 53]
import argparse, base64, hashlib, json, os, secrets, socket, sys, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

NO_KEY = "Este servidor de testes não emite licenças."
STORES = ("accounts", "tokens", "scores", "pings", "nps")
lock = threading.Lock()
db = {}
args = None
update = None  # (file bytes, sha256 hex, signature) when an update is offered


def load(data):
    os.makedirs(data, exist_ok=True)
    for name in STORES:
        path = os.path.join(data, name + ".json")
        if os.path.exists(path):
            with open(path, encoding="utf-8") as f:
                db[name] = json.load(f)
        else:
            db[name] = [] if name == "nps" else {}


def save(name):
    path = os.path.join(args.data, name + ".json")
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(db[name], f, indent=1)
    os.replace(tmp, path)


def pw_hash(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), bytes.fromhex(salt), 100000).hex()


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


class Refuse(Exception):
    def __init__(self, status, text):
        self.status, self.text = status, text


def new_token(email):
    token = secrets.token_urlsafe(32)
    db["tokens"][token] = email
    save("tokens")
    return token


def signed_in(acc, token):
    return {"ok": True, "token": token, "email": acc["email"], "name": acc["name"], "hasAvatar": bool(acc["avatar"])}


def register(b, acc, token):
    email = str(b.get("email", "")).strip().lower()
    password = str(b.get("password", ""))
    if "@" not in email or "." not in email.split("@")[-1]:
        raise Refuse(400, "E-mail inválido.")
    if len(password) < 6:
        raise Refuse(400, "A senha precisa de pelo menos 6 caracteres.")
    if email in db["accounts"]:
        raise Refuse(409, "Já existe uma conta com esse e-mail.")
    salt = secrets.token_hex(16)
    acc = {"email": email, "name": str(b.get("name", "")).strip(), "order": str(b.get("order", "")), "salt": salt,
           "hash": pw_hash(password, salt), "avatar": "", "backup": None, "code": secrets.token_hex(3).upper(),
           "invites": 0, "by": "", "created": now()}
    db["accounts"][email] = acc
    save("accounts")
    return signed_in(acc, new_token(email))


def login(b, acc, token):
    acc = db["accounts"].get(str(b.get("email", "")).strip().lower())
    if acc is None or pw_hash(str(b.get("password", "")), acc["salt"]) != acc["hash"]:
        raise Refuse(401, "E-mail ou senha incorretos.")
    return signed_in(acc, new_token(acc["email"]))


def refuse_licence(b, acc, token):
    raise Refuse(403, NO_KEY)


def profile(b, acc, token):
    if "name" in b:
        acc["name"] = str(b["name"]).strip()
    if "avatar" in b:
        acc["avatar"] = str(b["avatar"])  # "" removes the photo
    save("accounts")
    return {"ok": True}


def password(b, acc, token):
    if pw_hash(str(b.get("current", "")), acc["salt"]) != acc["hash"]:
        raise Refuse(403, "A senha atual está incorreta.")
    if len(str(b.get("password", ""))) < 6:
        raise Refuse(400, "A senha precisa de pelo menos 6 caracteres.")
    acc["salt"] = secrets.token_hex(16)
    acc["hash"] = pw_hash(str(b["password"]), acc["salt"])
    save("accounts")
    # Every session of the account ends; only the one that changed the password gets a new token.
    db["tokens"] = {t: e for t, e in db["tokens"].items() if e != acc["email"]}
    return {"ok": True, "token": new_token(acc["email"])}


def avatar(b, acc, token):
    return {"ok": True, "avatar": acc["avatar"]}


def logout(b, acc, token):
    db["tokens"].pop(token, None)
    save("tokens")
    return {"ok": True}


def backup_save(b, acc, token):
    acc["backup"] = {"data": str(b.get("data", "")), "pc": str(b.get("pc", "")), "at": now()}
    save("accounts")
    return {"ok": True, "at": acc["backup"]["at"]}


def backup_get(b, acc, token):
    return dict({"ok": True}, **(acc["backup"] or {}))


def referral(b, acc, token):
    return {"ok": True, "code": acc["code"], "invites": acc["invites"], "days": 0, "by": acc["by"]}


def referral_redeem(b, acc, token):
    code = str(b.get("code", "")).strip().upper()
    owner = next((a for a in db["accounts"].values() if a["code"] == code), None)
    if owner is None:
        raise Refuse(404, "Código não encontrado.")
    if owner is acc:
        raise Refuse(400, "Esse código é seu; mande para um amigo.")
    if acc["by"]:
        raise Refuse(409, "Você já usou um código de indicação.")
    acc["by"] = code
    owner["invites"] += 1
    save("accounts")
    return {"ok": True, "msg": "Código aplicado."}


def score_submit(b, acc, token):
    try:
        score = int(str(b.get("score", "")))
    except ValueError:
        raise Refuse(400, "Pontuação inválida.")
    old = db["scores"].get(acc["email"])
    if old is None or score > old["score"]:
        db["scores"][acc["email"]] = {"score": score, "cpu": str(b.get("cpu", "")), "gpu": str(b.get("gpu", "")),
                                     "parts": str(b.get("parts", "")), "at": now()}
        save("scores")
    return {"ok": True, "best": db["scores"][acc["email"]]["score"]}


def score_top(b, acc, token):
    rows = sorted(db["scores"].items(), key=lambda kv: -kv[1]["score"])[:50]
    return {"ok": True, "top": [{"name": db["accounts"].get(e, {}).get("name", ""), "score": s["score"], "cpu": s["cpu"],
                                 "gpu": s["gpu"]} for e, s in rows]}


def score_leave(b, acc, token):
    if db["scores"].pop(acc["email"], None) is not None:
        save("scores")
    return {"ok": True}


def ping(b, acc, token):
    db["pings"][str(b.get("machineId", ""))] = dict(b, at=now())
    save("pings")
    return {"ok": True, "askNps": False, "blocked": False}


def nps(b, acc, token):
    db["nps"].append(dict(b, at=now()))
    save("nps")
    return {"ok": True}


# path -> (handler, needs a bearer token)
ROUTES = {
    "/activate": (refuse_licence, False), "/trial": (refuse_licence, False), "/redeem": (refuse_licence, False),
    "/account/license": (refuse_licence, False),
    "/account/register": (register, False), "/account/login": (login, False),
    "/account/profile": (profile, True), "/account/password": (password, True), "/account/avatar": (avatar, True),
    "/account/logout": (logout, True), "/account/backup/save": (backup_save, True),
    "/account/backup/get": (backup_get, True), "/account/referral": (referral, True),
    "/account/referral/redeem": (referral_redeem, True),
    "/score/submit": (score_submit, True), "/score/top": (score_top, True), "/score/leave": (score_leave, True),
    "/ping": (ping, False), "/nps": (nps, False),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue" at once

    def reply(self, status, obj=None, body=None, ctype="application/json; charset=utf-8"):
        if body is None:
            body = json.dumps(obj, separators=(",", ":")).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/update":
            if update is None:
                return self.reply(200, {"ok": True})
            return self.reply(200, {"ok": True, "version": args.offer_update, "notes": "Atualização de teste.",
                                    "url": "http://%s/download/IxsaLio.exe" % self.headers.get("Host"),
                                    "sha256": update[1], "signature": update[2]})
        if url.path == "/download/IxsaLio.exe" and update is not None:
            return self.reply(200, body=update[0], ctype="application/octet-stream")
        if url.path == "/__down":
            n = int(parse_qs(url.query).get("bytes", ["0"])[0])
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(n))
            self.end_headers()
            chunk = bytes(65536)
            try:
                while n > 0:
                    self.wfile.write(chunk[:min(n, len(chunk))])
                    n -= len(chunk)
            except OSError:
                self.close_connection = True  # the client stopped reading
            return
        self.reply(404, {"error": "Endereço desconhecido."})

    def do_POST(self):
        path = urlsplit(self.path).path
        left = int(self.headers.get("Content-Length") or 0)
        if path == "/__up":
            try:
                while left > 0:
                    got = self.rfile.read(min(left, 65536))
                    if not got:
                        break
                    left -= len(got)
            except OSError:
                self.close_connection = True
                return
            return self.reply(200, {"ok": True})
        raw = self.rfile.read(left)
        if path not in ROUTES:
            return self.reply(404, {"error": "Endereço desconhecido."})
        fn, auth = ROUTES[path]
        try:
            try:
                b = json.loads(raw.decode("utf-8") or "{}", strict=False)
            except ValueError:
                b = None
            if not isinstance(b, dict):
                raise Refuse(400, "Pedido inválido.")
            with lock:
                acc, token = None, None
                if auth:
                    h = self.headers.get("Authorization", "")
                    token = h[7:] if h.startswith("Bearer ") else None
                    acc = db["accounts"].get(db["tokens"].get(token))
                    if acc is None:
                        raise Refuse(401, "Sua sessão expirou. Entre na sua conta de novo.")
                result = fn(b, acc, token)
            self.reply(200, result)
        except Refuse as r:
            self.reply(r.status, {"error": r.text})


def dns_answer(q):
    # Header, then the question; an A question is answered with 127.0.0.1, anything else with no records.
    if len(q) < 17 or q[2] & 0x80:
        return None
    i = 12
    while i < len(q) and q[i]:
        i += q[i] + 1
    if i + 5 > len(q):
        return None
    question = q[12:i + 5]
    is_a = q[i + 1:i + 5] == b"\x00\x01\x00\x01"
    head = q[:2] + bytes([0x80 | (q[2] & 0x79), 0x80]) + b"\x00\x01" + (b"\x00\x01" if is_a else b"\x00\x00") + b"\x00\x00\x00\x00"
    answer = b"\xc0\x0c\x00\x01\x00\x01\x00\x00\x00\x3c\x00\x04" + socket.inet_aton("127.0.0.1") if is_a else b""
    return head + question + answer


def serve_dns(s):
    while True:
        q, peer = s.recvfrom(512)
        r = dns_answer(q)
        if r:
            s.sendto(r, peer)


def main():
    global args, update
    p = argparse.ArgumentParser(description="Stand-in for the IxsaLio licence/account/update server (never issues a key).")
    p.add_argument("--port", type=int, default=8777, help="HTTP port on 127.0.0.1 (0 = any free port)")
    p.add_argument("--data", required=True, help="folder for accounts, tokens, scores, pings and NPS answers")
    p.add_argument("--offer-update", metavar="VERSION", help="offer this version as an update (its signature cannot verify)")
    p.add_argument("--dns-port", type=int, default=53 if os.geteuid() == 0 else 0, help="UDP DNS port on 127.0.0.1 (0 = off)")
    p.add_argument("--exit-on-eof", action="store_true", help="stop when standard input closes (for a parent process)")
    args = p.parse_args()
    load(args.data)
    if args.offer_update:
        data = b"MZ stand-in update " + os.urandom(4096)
        # 64 random bytes: no key is made, so the program's signature check refuses it.
        update = (data, hashlib.sha256(data).hexdigest(), base64.b64encode(os.urandom(64)).decode())
    if args.dns_port:
        udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        udp.bind(("127.0.0.1", args.dns_port))
        threading.Thread(target=serve_dns, args=(udp,), daemon=True).start()
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    httpd.daemon_threads = True
    print("http://127.0.0.1:%d" % httpd.server_address[1], flush=True)
    if args.exit_on_eof:
        threading.Thread(target=lambda: (sys.stdin.read(), httpd.shutdown()), daemon=True).start()
    httpd.serve_forever()


if __name__ == "__main__":
    main()
