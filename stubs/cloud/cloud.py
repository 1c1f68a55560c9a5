#!/usr/bin/env python3
"""
Stand-in for the cloud service the program links to (its endpoint DB()/Db(), host
cloud-service.example): answers metadata with a tenant, a device key and the site's online
state, checks the HMAC-SHA256 signature of every other request, keeps what is uploaded (and the
ids each upload carried), hands out the commands queued in a file, renews their leases and
records the reports.

    python3 stubs/cloud/cloud.py --dir DIR [--port 443] [--commands FILE] [--expired LICENCE]

It serves HTTPS on 127.0.0.1 with a self-signed certificate for cloud-service.example that it
makes with openssl in DIR (cert.pem, key.pem) unless one is there; the machine's hosts file must
point cloud-service.example at 127.0.0.1. It keeps its state in DIR/state.json. FILE holds one
command a line (JSON with an "id"); each is handed out once, in order. Metadata for a licence
given with --expired is refused.
"""
import argparse, hashlib, hmac, json, os, secrets, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "cloud-service.example"
LEASE_SECONDS = 60

args = None
lock = threading.Lock()
state = {"tenants": {}, "commands": {}, "reports": []}
nonces = set()


def save():
    path = os.path.join(args.dir, "state.json")
    with open(path + ".tmp", "w") as f:
        json.dump(state, f, indent=1)
    os.replace(path + ".tmp", path)


def queued():
    if not args.commands or not os.path.exists(args.commands):
        return []
    with open(args.commands) as f:
        return [json.loads(line) for line in f if line.strip()]


class Refused(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code = status, code


def metadata(request):
    licence = request.get("Dw") or ""
    if licence in args.expired:
        raise Refused(403, "Di", "subscription expired")
    tenant = next((t for t in state["tenants"].values() if t["licence"] == licence), None)
    if tenant is None:
        tid = "t-" + secrets.token_hex(4)
        tenant = state["tenants"][tid] = {"id": tid, "licence": licence, "key": secrets.token_hex(32), "devices": [],
                                          "records": {}, "receipts": {}, "history": {}, "config": None, "users": None, "batches": []}
    if request.get("DX") not in tenant["devices"]:
        tenant["devices"].append(request.get("DX"))
    slug = tenant["id"]
    return {"Dl": tenant["id"], "DZ": tenant["key"],
            "Dx": {"DY": True, "Dz": "https://%s/s/%s" % (HOST, slug), "dA": slug, "da": "online",
                   "dB": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(time.time() + 365 * 86400))}}


def verify(headers, body, request):
    tenant = state["tenants"].get(request.get("Dl"))
    if tenant is None:
        raise Refused(401, "DJ", "unknown tenant")
    stamp, nonce, signature = headers.get("X-DM", ""), headers.get("X-Dm-2", ""), headers.get("X-DN", "")
    expected = "Dn" + hmac.new(bytes.fromhex(tenant["key"]), (stamp + "\n" + nonce + "\n").encode() + body, hashlib.sha256).hexdigest()
    if not stamp.isdigit() or abs(time.time() - int(stamp)) > 300 or not hmac.compare_digest(signature, expected):
        raise Refused(401, "DJ", "bad signature")
    if nonce in nonces:
        raise Refused(401, "DJ", "nonce used before")
    nonces.add(nonce)
    return tenant


def upload(tenant, request):
    tenant["batches"].append({key: [row["id"] for row in request.get(key) or []] for key in ("dF", "dG", "dg")})
    tenant["batches"][-1]["df"] = request.get("df") or []
    for name, key in (("records", "dF"), ("receipts", "dG"), ("history", "dg")):
        for row in request.get(key) or []:
            tenant[name][row["id"]] = row
    for rid in request.get("df") or []:
        tenant["records"].pop(rid, None)
    if "dH" in request:
        tenant["config"] = request["dH"]
    if "Df" in request:
        tenant["users"] = request["Df"]
    return {}


def poll(tenant):
    for command in queued():
        if command["id"] not in state["commands"]:
            lease = secrets.token_hex(8)
            state["commands"][command["id"]] = {"lease": lease, "expires": time.time() + LEASE_SECONDS, "renewed": 0}
            return {"dI": dict(command, di=lease)}
    return {"dI": None}


def held(request):
    entry = state["commands"].get(request.get("id"))
    return entry if entry is not None and entry["lease"] == request.get("di") else None


def renew(request):
    entry = held(request)
    if entry is None or entry["expires"] < time.time() or "state" in entry:
        return {"dy": False}
    entry["expires"] = time.time() + LEASE_SECONDS
    entry["renewed"] += 1
    return {"dy": True}


def report(request):
    entry = held(request)
    state["reports"].append({"id": request.get("id"), "lease": request.get("di"), "state": request.get("state"), "message": request.get("dk")})
    if entry is None:
        return {"dL": "no such lease"}
    entry["state"] = request.get("state")
    return {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            request = json.loads(body.decode("utf-8"))
            with lock:
                action = request.get("Dv")
                if action == "DW":
                    reply = metadata(request)
                else:
                    tenant = verify(self.headers, body, request)
                    if action == "de":
                        reply = upload(tenant, request)
                    elif action == "dh":
                        reply = poll(tenant)
                    elif action == "dY":
                        reply = renew(request)
                    elif action == "dj":
                        reply = report(request)
                    else:
                        raise Refused(400, "unknown", "unknown action")
                save()
            self.answer(200, reply)
        except Refused as refused:
            self.answer(refused.status, {"Do": refused.code, "DQ": str(refused)})
        except ValueError as error:
            self.answer(400, {"Do": "unknown", "DQ": str(error)})

    def answer(self, status, reply):
        data = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass


def main():
    global args
    parser = argparse.ArgumentParser()
    parser.add_argument("--dir", required=True)
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--commands")
    parser.add_argument("--expired", action="append", default=[])
    args = parser.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    cert, key = os.path.join(args.dir, "cert.pem"), os.path.join(args.dir, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key, "-out", cert,
                        "-subj", "/CN=" + HOST, "-addext", "subjectAltName=DNS:" + HOST], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    save()
    print("listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
