#!/usr/bin/env python3
"""Stand-in for the stock-data service and its sign-in, for running and testing the client here.

It answers the routes the client calls (see ../shared/design.md) from stubs/data.json, builds the
MetaStock archives on request and always signs accounts in as unpaid (FREE).
Usage: python3 stubs/server.py [PORT]   (default 8765; binds 127.0.0.1 only)"""
import datetime, io, json, os, struct, sys, uuid, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"), encoding="utf-8"))
ARCHIVES = {"EOD": "D", "Intraday": "I", "IntradayM": "I"}
checksums = {}


def mbf(value):
    """A number as a 4-byte Microsoft Binary Format float."""
    if value == 0:
        return bytes(4)
    bits = struct.unpack("<I", struct.pack("<f", value))[0]
    sign, exponent, mantissa = bits >> 31, (bits >> 23) & 0xFF, bits & 0x7FFFFF
    return bytes([mantissa & 0xFF, (mantissa >> 8) & 0xFF, ((mantissa >> 16) & 0x7F) | sign << 7, exponent + 2])


def metastock_date(yyyymmdd):
    return int(yyyymmdd) - 19000000


def archive(name):
    """A zip with MASTER and one F<n>.DAT a company; only EOD holds records (its daily history)."""
    companies = DATA["companies"]
    master = bytearray(53)
    master[0:4] = struct.pack("<HH", len(companies), len(companies))
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive_file:
        for number, company in enumerate(companies, 1):
            symbol = company["symbol"]
            bars = DATA["history"][symbol] if name == "EOD" else []
            dat = bytearray(28)
            dat[2:4] = struct.pack("<H", len(bars) + 1)
            for bar in bars:
                dat += b"".join(mbf(v) for v in [metastock_date(bar[0])] + bar[1:] + [0])
            archive_file.writestr("F%d.DAT" % number, bytes(dat))
            record = bytearray(53)
            record[0], record[3], record[4] = number, 28, 7
            record[7:23] = company["company"].encode("ascii", "replace")[:16].ljust(16)
            if bars:
                record[25:33] = mbf(metastock_date(bars[0][0])) + mbf(metastock_date(bars[-1][0]))
            record[33] = ord(ARCHIVES[name])
            record[36:50] = symbol.encode("ascii")[:14].ljust(14)
            master += record
        archive_file.writestr("MASTER", bytes(master))
    return buffer.getvalue()


def today_bars():
    """Today's bar of each company: open, high, low, close and volume of its ticks."""
    bars = {}
    for symbol, ticks in DATA["ticks"].items():
        prices = [t[1] for t in ticks]
        bars[symbol] = [str(v) for v in (prices[0], max(prices), min(prices), prices[-1], sum(t[2] for t in ticks))]
    return bars


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        base = "http://%s:%d" % self.server.server_address
        today = datetime.date.today().strftime("%Y%m%d")
        path = url.path
        if path == "/cache/endpoints.php":
            self.answer("|".join(base + p for p in ["/news", "/intraday?time={0}", "/eod?", "/company", "/market", "/cache", "/icb",
                                                     "/web/website", "/web/huongdan", "/web/banggia", "/web/lienhe", "/web/huongdanami", "/check1p"]))
        elif path == "/login":
            email, password = query.get("email", ""), query.get("password", "")
            if not email or not password:
                return self.answer("Email và mật khẩu không được để trống", 403)
            checksums[email] = uuid.uuid4().hex
            self.answer({"name": email.split("@")[0], "expired": 0, "checksum": checksums[email], "package": "FREE"})
        elif path == "/check1p":
            self.answer(checksums.get(query.get("email", ""), ""))
        elif path == "/news":
            self.answer([{"title": {"rendered": n["title"]}, "link": n["link"]} for n in DATA["news"]])
        elif path == "/company":
            self.answer({"totalCount": len(DATA["companies"]), "data": DATA["companies"]})
        elif path == "/market":
            self.answer("|".join(DATA["markets"]))
        elif path == "/cache":
            eod, intraday, minute = ({"path": p, "url": base + "/zip/" + p} for p in ARCHIVES)
            self.answer({"FREE": [eod], "BASIC": [eod], "PROFESSIONAL": [eod, intraday, minute]})
        elif path.startswith("/zip/") and path[5:] in ARCHIVES:
            self.answer(archive(path[5:]), content_type="application/zip")
        elif path == "/intraday":
            later = query.get("time", "000000")
            self.answer({"date": today, "data": {s: ["%s,%s,%s" % tuple(t) for t in ticks if t[0] > later] for s, ticks in DATA["ticks"].items()}})
        elif path == "/eod":
            self.answer({"date": today, "data": today_bars()})
        elif path == "/icb":
            self.answer(DATA["icb"])
        elif path.startswith("/web/"):
            self.answer("<html><body>%s</body></html>" % path[5:], content_type="text/html; charset=utf-8")
        else:
            self.answer("not found", 404)

    def answer(self, body, status=200, content_type="text/plain; charset=utf-8"):
        if isinstance(body, (dict, list)):
            body, content_type = json.dumps(body, ensure_ascii=False), "application/json; charset=utf-8"
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("export ENDPOINTS_URL=http://127.0.0.1:%d/cache/endpoints.php" % port)
    print("export LOGIN_URL=http://127.0.0.1:%d/login" % port, flush=True)
    server.serve_forever()
