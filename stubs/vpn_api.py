#!/usr/bin/env python3
"""Stand-in for the Sellalix Belverex VPN service API (https://sellalixascetvpn.ru/vpn/api/), which cannot be
reached from here. Only the calls the manager makes, state in memory seeded from a JSON data file.
python3 stubs/vpn_api.py [--port 8080] [--data stubs/vpn_api.json]; point the manager at it with
SOLRIRIX_API=http://127.0.0.1:8080/vpn/api/"""
import argparse, datetime, http.cookies, http.server, json, os, secrets, threading, urllib.parse, uuid

MSK = datetime.timezone(datetime.timedelta(hours=3))
PUBLIC = ("id", "name", "email", "role", "status")
NEEDS = {"approve": ("pending", "revoked"), "revoke": ("approved",), "rotate": ("approved",)}
lock, sessions = threading.Lock(), {}


class Refused(Exception):
    def __init__(self, code, error):
        super().__init__(error)
        self.code, self.error = code, error


def parse_time(text):
    try:
        return datetime.datetime.fromisoformat(text.replace("Z", "+00:00"))
    except (AttributeError, ValueError):
        return None


def counters(x):
    return int(x.get("uploadBytes", 0)), int(x.get("downloadBytes", 0))


def analytics():
    if "daily" not in data:
        return {"available": False}
    now = datetime.datetime.now(datetime.timezone.utc)
    rows, up, down = [], 0, 0
    for kind, items in (("registered", data["accounts"]), ("direct", data["links"])):
        for x in items:
            u, d = counters(x)
            up, down = up + u, down + d
            seen = parse_time(x.get("lastActivityAt"))
            rows.append({"id": x["id"], "kind": kind, "name": x["name"], "uploadBytes": str(u), "downloadBytes": str(d),
                         "lastActivityAt": x.get("lastActivityAt"), "activeLastMinute": seen is not None and (now - seen).total_seconds() <= 60})
    daily = [{"date": x["date"], "uploadBytes": str(counters(x)[0]), "downloadBytes": str(counters(x)[1])} for x in data["daily"]]
    today = next((x for x in daily if x["date"] == now.astimezone(MSK).date().isoformat()), {"uploadBytes": "0", "downloadBytes": "0"})
    return {"available": True, "collectedAt": now.strftime("%Y-%m-%dT%H:%M:%SZ"), "totals": {"uploadBytes": str(up), "downloadBytes": str(down)},
            "today": {"uploadBytes": today["uploadBytes"], "downloadBytes": today["downloadBytes"]}, "daily": daily,
            "users": rows, "activeLastMinute": sum(r["activeLastMinute"] for r in rows)}


def find(items, id, what):
    for x in items:
        if x["id"] == id:
            return x
    raise Refused(404, what + " не найден.")


def user_action(actor, target, action):
    if target["role"] != "user":
        raise Refused(403, "Владельца, модераторов и свой аккаунт здесь менять нельзя.")
    if target["status"] == "disabled":
        raise Refused(409, "Аккаунт отключён и больше не меняется.")
    if action == "disable" and actor["role"] != "owner":
        raise Refused(403, "Отключить аккаунт может только владелец.")
    if action != "disable" and target["status"] not in NEEDS[action]:
        raise Refused(409, "Действие недоступно для этого статуса.")
    change(target, action)
    return {"user": public(target)}


def change(x, action):
    if action == "rotate":
        x["uuid"] = str(uuid.uuid4())
    else:
        x["status"] = {"approve": "approved", "revoke": "revoked", "disable": "disabled"}[action]


def public(account):
    return {k: account[k] for k in PUBLIC}


def link_view(x):
    return {k: x.get(k) for k in ("id", "number", "name", "status", "uploadBytes", "downloadBytes", "lastActivityAt")}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")

    def handle_call(self, method):
        try:
            path = urllib.parse.urlsplit(self.path).path
            if not path.startswith("/vpn/api/"):
                raise Refused(404, "Нет такого адреса.")
            parts = [urllib.parse.unquote(p) for p in path[len("/vpn/api/"):].split("/")]
            with lock:
                if method == "GET" and parts == ["session"]:
                    sid = secrets.token_urlsafe(24)
                    sessions[sid] = {"csrf": secrets.token_urlsafe(24), "user": None}
                    return self.reply(200, {"user": None, "csrf": sessions[sid]["csrf"]}, "session=" + sid + "; Path=/vpn/api/; HttpOnly; SameSite=Strict")
                jar = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
                sid = jar["session"].value if "session" in jar else None
                session = sessions.get(sid)
                if session is None:
                    raise Refused(401, "Сессия не найдена или закончилась.")
                if method == "POST":
                    origins = {"http://%s:%d" % (h, self.server.server_port) for h in ("127.0.0.1", "localhost")}
                    if self.headers.get("Origin") not in origins or self.headers.get("X-CSRF-Token") != session["csrf"]:
                        raise Refused(403, "Запрос отклонён: неверный источник или CSRF-токен.")
                    body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
                    if parts == ["login"]:
                        account = next((a for a in data["accounts"] if a["email"].lower() == str(body.get("email", "")).strip().lower()), None)
                        if account is None or account["password"] != body.get("password"):
                            raise Refused(403, "Неверная почта или пароль.")
                        session.update(user=account["id"], csrf=secrets.token_urlsafe(24))
                        return self.reply(200, {"user": public(account), "csrf": session["csrf"]})
                    if parts == ["logout"]:
                        del sessions[sid]
                        return self.reply(200, {})
                if session["user"] is None:
                    raise Refused(401, "Войди в аккаунт.")
                actor = find(data["accounts"], session["user"], "Аккаунт")
                if actor["role"] not in ("moderator", "owner") or actor["status"] != "approved":
                    raise Refused(403, "Только модератор или владелец сервиса.")
                self.reply(200, self.route(method, parts, actor))
        except Refused as refused:
            self.reply(refused.code, {"error": refused.error})
        except (ValueError, KeyError):
            self.reply(400, {"error": "Неверный запрос."})

    def route(self, method, parts, actor):
        if method == "GET" and parts == ["users"]:
            return {"users": [public(a) for a in data["accounts"]]}
        if method == "GET" and parts == ["direct-links"]:
            return {"links": [link_view(x) for x in data["links"]]}
        if method == "GET" and parts == ["analytics"]:
            return analytics()
        if method == "POST" and len(parts) == 3 and parts[0] == "users" and parts[2] in ("approve", "revoke", "rotate", "disable"):
            return user_action(actor, find(data["accounts"], parts[1], "Аккаунт"), parts[2])
        if len(parts) == 3 and parts[0] == "direct-links":
            link = find(data["links"], parts[1], "Личное подключение")
            if method == "GET" and parts[2] == "profile":
                if link["status"] != "approved":
                    raise Refused(409, "Доступ по ссылке приостановлен.")
                return {"status": "approved", "uri": "vless://%s@%s:443?encryption=none&security=tls&type=tcp#%s" % (link["uuid"], data["host"], urllib.parse.quote(link["name"]))}
            if method == "POST" and parts[2] in ("approve", "revoke", "rotate"):
                if link["status"] not in NEEDS[parts[2]]:
                    raise Refused(409, "Действие недоступно для этого статуса.")
                change(link, parts[2])
                return {"link": link_view(link)}
        raise Refused(404, "Нет такого адреса.")

    def reply(self, code, payload, cookie=None):
        raw = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(raw)


if __name__ == "__main__":
    args = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    args.add_argument("--port", type=int, default=8080)
    args.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "vpn_api.json"))
    options = args.parse_args()
    with open(options.data, encoding="utf-8") as f:
        data = json.load(f)
    for x in data["accounts"] + data["links"]:
        x.setdefault("uuid", str(uuid.uuid4()))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    print("VPN API stand-in on http://127.0.0.1:%d/vpn/api/" % options.port, flush=True)
    server.serve_forever()
