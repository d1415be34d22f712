#!/usr/bin/env python3
"""Stand-in for the online translator that HunSub.Fordit calls (not the real service).

Serves POST /translate_a/single on 127.0.0.1 at the port given on the command line. It reads the
query's sl/tl and the form field q, translates q line by line, word by word, from the small
English -> Hungarian word list below (unknown words stay as they are; punctuation and the [[n]]
markers are kept), and answers in the JSON shape that Fordit reads:
[[["translated line", "source line", null, null, 10], ...], null, "<sl>"].
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

SZAVAK = {
    "i": "én", "you": "te", "he": "ő", "she": "ő", "we": "mi", "they": "ők", "it": "az",
    "is": "van", "are": "vannak", "am": "vagyok", "was": "volt", "be": "lenni", "have": "van",
    "the": "a", "a": "egy", "an": "egy", "and": "és", "or": "vagy", "not": "nem", "no": "nem",
    "yes": "igen", "hello": "szia", "hi": "szia", "goodbye": "viszlát", "thank": "köszön",
    "thanks": "köszönöm", "please": "kérlek", "good": "jó", "bad": "rossz", "night": "éjszaka",
    "morning": "reggel", "day": "nap", "my": "az én", "your": "a te", "friend": "barát",
    "friends": "barátok", "house": "ház", "home": "otthon", "water": "víz", "love": "szeretet",
    "come": "gyere", "go": "menj", "here": "itt", "there": "ott", "what": "mi", "where": "hol",
    "who": "ki", "why": "miért", "now": "most", "today": "ma", "tomorrow": "holnap",
    "with": "val", "world": "világ", "time": "idő", "man": "férfi", "woman": "nő", "see": "lát",
    "all": "minden", "very": "nagyon", "big": "nagy", "small": "kicsi", "dog": "kutya", "cat": "macska",
}


def szo(m):
    s = m.group(0)
    t = SZAVAK.get(s.lower())
    if t is None:
        return s
    return t[0].upper() + t[1:] if s[0].isupper() else t


def fordit(sor):
    return re.sub(r"[A-Za-z]+", szo, sor)


class Kezelo(BaseHTTPRequestHandler):
    def do_POST(self):
        cim = urlsplit(self.path)
        if cim.path != "/translate_a/single":
            self.send_error(404)
            return
        kerdes = parse_qs(cim.query)
        hossz = int(self.headers.get("Content-Length", 0))
        torzs = parse_qs(self.rfile.read(hossz).decode("utf-8"), keep_blank_values=True)
        q = torzs.get("q", [""])[0]
        szegmensek = [[fordit(sor), sor, None, None, 10] for sor in q.splitlines(keepends=True)]
        valasz = json.dumps([szegmensek, None, kerdes.get("sl", ["auto"])[0]], ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(valasz)))
        self.end_headers()
        self.wfile.write(valasz)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Kezelo).serve_forever()
