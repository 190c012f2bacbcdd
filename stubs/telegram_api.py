#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API server, for machines that cannot reach the real one.

It is not Telegram: it keeps the bots given with --bot in memory and answers the two methods the
program calls, getUpdates and sendMessage, in the Bot API's JSON shape. The /user/ paths do what a
person does in the Telegram app: write to a bot, add it to a group, read what it sent.

    python3 stubs/telegram_api.py --port 8081 --bot 123:abc
    TELEGRAM_API_URL=http://127.0.0.1:8081 mono src/bin/Debug/net48/TelegramBootNotifier.exe
"""
import argparse
import json
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Bot:
    def __init__(self):
        self.updates = []
        self.chats = {}  # chat id -> chat type, for each chat that wrote to or added the bot
        self.sent = {}  # chat id -> texts the bot sent there, oldest first


bots = {}
lock = threading.Lock()
counter = {"update_id": 0, "message_id": 0}


def next_id(name):
    counter[name] += 1
    return counter[name]


def add_update(bot, kind, body):
    update = {"update_id": next_id("update_id"), kind: body}
    bot.updates.append(update)
    bot.chats[body["chat"]["id"]] = body["chat"]["type"]
    return update


def get_updates(bot, form):
    return 200, {"ok": True, "result": bot.updates}


def send_message(bot, form):
    text = form.get("text", "")
    if not text:
        return 400, error(400, "Bad Request: message text is empty")
    chat_id = chat_of(form)
    if chat_id not in bot.chats:
        return 400, error(400, "Bad Request: chat not found")
    bot.sent.setdefault(chat_id, []).append(text)
    print("sendMessage chat_id=%d text=%r" % (chat_id, text), flush=True)
    message = {"message_id": next_id("message_id"), "date": int(time.time()),
               "chat": {"id": chat_id, "type": bot.chats[chat_id]}, "text": text}
    return 200, {"ok": True, "result": message}


def user_write(bot, form):
    chat = {"id": chat_of(form), "type": "private"}
    message = {"message_id": next_id("message_id"), "date": int(time.time()), "chat": chat,
               "text": form.get("text", "")}
    return 200, {"ok": True, "result": add_update(bot, "message", message)}


def user_add_to_group(bot, form):
    member = {"date": int(time.time()), "chat": {"id": chat_of(form), "type": "group"}}
    return 200, {"ok": True, "result": add_update(bot, "my_chat_member", member)}


def user_messages(bot, form):
    return 200, {"ok": True, "result": bot.sent.get(chat_of(form), [])}


def chat_of(form):
    try:
        return int(form.get("chat_id", ""))
    except ValueError:
        return None


def error(code, description):
    return {"ok": False, "error_code": code, "description": description}


BOT_METHODS = {("GET", "getUpdates"): get_updates, ("POST", "sendMessage"): send_message}
USER_PATHS = {("POST", "/user/write"): user_write, ("POST", "/user/add-to-group"): user_add_to_group,
              ("GET", "/user/messages"): user_messages}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def answer(self, verb):
        url = urlsplit(self.path)
        query = url.query
        if verb == "POST":
            query = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        form = {k: v[0] for k, v in parse_qs(query, keep_blank_values=True).items()}
        with lock:
            status, body = self.route(verb, url.path, form)
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, verb, path, form):
        if path.startswith("/bot"):
            token, _, method = path[len("/bot"):].partition("/")
            if token not in bots:
                return 401, error(401, "Unauthorized")
            handler = BOT_METHODS.get((verb, method))
            return handler(bots[token], form) if handler else (404, error(404, "Not Found"))
        handler = USER_PATHS.get((verb, path))
        if not handler:
            return 404, error(404, "Not Found")
        if form.get("bot") not in bots:
            return 400, error(400, "Bad Request: no such bot")
        return handler(bots[form["bot"]], form)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Telegram Bot API server")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--bot", action="append", default=[], metavar="TOKEN")
    args = parser.parse_args()
    for token in args.bot:
        bots[token] = Bot()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Telegram Bot API stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
