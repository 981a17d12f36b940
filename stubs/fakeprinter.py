#!/usr/bin/env python3
# Stand-in for the printers themselves (devices that cannot be had here): one fake printer
# per protocol PrinterLink speaks, on 127.0.0.1. Bambu MQTT over TLS on 8883, Moonraker
# HTTP on 7125, OctoPrint HTTP on 5000, Creality WebSocket on 9999 (each plus --offset).
# Every answer is worked out from the time since the print started: a short heat-up,
# the print itself, a pause at the end, then the next print.
import argparse, base64, hashlib, json, os, socket, ssl, struct, subprocess, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HEAT, PRINT, REST, LAYERS, FILE = 6.0, 60.0, 10.0, 50, "cube.gcode"
start = time.time()


def now():
    """Where the print stands: (phase, fraction done, seconds printed, nozzle, bed)."""
    t = (time.time() - start) % (HEAT + PRINT + REST)
    if t < HEAT:
        return "heat", 0.0, 0.0, 25 + 195 * t / HEAT, 25 + 35 * t / HEAT
    if t < HEAT + PRINT:
        return "print", (t - HEAT) / PRINT, t - HEAT, 220.0, 60.0
    cool = (t - HEAT - PRINT) / REST
    return "done", 1.0, PRINT, 220 - 150 * cool, 60 - 30 * cool


def layer(frac):
    return 1 + int(frac * (LAYERS - 1))


# ---- Bambu: MQTT 3.1.1 over TLS ----
def bambu_report():
    phase, frac, _, nozzle, bed = now()
    return {"print": {"gcode_state": {"heat": "RUNNING", "print": "RUNNING", "done": "FINISH"}[phase],
                      "mc_percent": int(frac * 100), "mc_remaining_time": int((1 - frac) * PRINT / 60 + 0.999),
                      "layer_num": 0 if phase == "heat" else layer(frac), "total_layer_num": LAYERS,
                      "subtask_name": "cube", "print_error": 0, "stg_cur": 2 if phase == "heat" else 0,
                      "nozzle_temper": round(nozzle, 1), "bed_temper": round(bed, 1)}}


def mqtt_str(s):
    b = s.encode()
    return struct.pack(">H", len(b)) + b


def mqtt_send(conn, lock, head, body):
    frame, n = bytes([head]), len(body)
    while True:
        d, n = n % 128, n // 128
        frame += bytes([d | 128 if n else d])
        if not n:
            break
    with lock:
        conn.sendall(frame + body)


def mqtt_read(f):
    head = f.read(1)
    if not head:
        raise EOFError
    length, mult = 0, 1
    while True:
        b = f.read(1)[0]
        length += (b & 127) * mult
        mult *= 128
        if not b & 128:
            break
    return head[0], f.read(length)


def bambu_client(conn, serial, code):
    f, lock, topic = conn.makefile("rb"), threading.Lock(), "device/%s/report" % serial
    head, body = mqtt_read(f)
    if head != 0x10:
        return
    flags, at = body[7], 10
    fields = []
    while at < len(body):
        n = struct.unpack(">H", body[at:at + 2])[0]
        fields.append(body[at + 2:at + 2 + n].decode())
        at += 2 + n
    user = fields[1] if flags & 0x80 and len(fields) > 1 else ""
    password = fields[2] if flags & 0x40 and len(fields) > 2 else ""
    if user != "bblp" or password != code:
        mqtt_send(conn, lock, 0x20, b"\x00\x05")
        return
    mqtt_send(conn, lock, 0x20, b"\x00\x00")
    subscribed = threading.Event()

    def push():
        subscribed.wait()
        while True:
            mqtt_send(conn, lock, 0x30, mqtt_str(topic) + json.dumps(bambu_report()).encode())
            time.sleep(1)
    threading.Thread(target=push, daemon=True).start()
    while True:
        head, body = mqtt_read(f)
        kind = head & 0xF0
        if kind == 0x80:
            mqtt_send(conn, lock, 0x90, body[:2] + b"\x00")
            if body[4:4 + struct.unpack(">H", body[2:4])[0]].decode() == topic:
                subscribed.set()
        elif kind == 0x30:
            n = struct.unpack(">H", body[:2])[0]
            if body[2:2 + n].decode() == "device/%s/request" % serial and b"pushall" in body[2 + n:]:
                mqtt_send(conn, lock, 0x30, mqtt_str(topic) + json.dumps(bambu_report()).encode())
        elif kind == 0xC0:
            mqtt_send(conn, lock, 0xD0, b"")
        elif kind == 0xE0:
            return


def bambu(port, serial, code):
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=" + serial,
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(cert, key)
    listener = socket.create_server(("127.0.0.1", port))

    def serve(raw):
        try:
            with context.wrap_socket(raw, server_side=True) as conn:
                bambu_client(conn, serial, code)
        except (OSError, EOFError, IndexError, ValueError):
            pass
    while True:
        threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()


# ---- Moonraker and OctoPrint: HTTP ----
class Web(BaseHTTPRequestHandler):
    code, offset = "", 0

    def log_message(self, *args):
        pass

    def answer(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        phase, frac, printed, nozzle, bed = now()
        path = self.path.split("?")[0]
        if self.server.server_port - self.offset == 7125:   # Moonraker
            if path == "/server/info":
                return self.answer(200, {"result": {"klippy_state": "ready"}})
            if path == "/printer/objects/list":
                return self.answer(200, {"result": {"objects": ["print_stats", "display_status", "virtual_sdcard", "extruder",
                                                                "heater_bed", "filament_switch_sensor runout"]}})
            if path == "/server/files/metadata":
                return self.answer(200, {"result": {"filename": FILE, "estimated_time": PRINT}})
            if path == "/printer/objects/query":
                return self.answer(200, {"result": {"status": {
                    "print_stats": {"state": "complete" if phase == "done" else "printing", "filename": FILE,
                                    "print_duration": printed, "message": "",
                                    "info": {"current_layer": 0 if phase == "heat" else layer(frac), "total_layer": LAYERS}},
                    "display_status": {"progress": frac}, "virtual_sdcard": {"progress": frac},
                    "extruder": {"temperature": nozzle, "target": 220.0}, "heater_bed": {"temperature": bed, "target": 60.0},
                    "filament_switch_sensor runout": {"enabled": True, "filament_detected": True}}}})
            return self.answer(404, {"error": "not found"})
        if self.headers.get("X-Api-Key") != self.code:   # OctoPrint
            return self.answer(401, {"error": "Invalid API key"})
        if path == "/api/version":
            return self.answer(200, {"api": "0.1", "server": "1.10.0", "text": "OctoPrint 1.10.0"})
        if path == "/api/job":
            return self.answer(200, {"state": "Operational" if phase == "done" else "Printing", "job": {"file": {"name": FILE}},
                                     "progress": {"completion": frac * 100, "printTime": printed,
                                                  "printTimeLeft": PRINT - printed}})
        if path == "/api/printer":
            return self.answer(200, {"temperature": {"tool0": {"actual": nozzle, "target": 220.0},
                                                     "bed": {"actual": bed, "target": 60.0}}})
        return self.answer(404, {"error": "not found"})


# ---- Creality: WebSocket ----
def ws_send(conn, lock, text):
    data, head = text.encode(), b"\x81"
    head += bytes([len(data)]) if len(data) < 126 else b"\x7e" + struct.pack(">H", len(data))
    with lock:
        conn.sendall(head + data)


def creality_report():
    phase, frac, printed, nozzle, bed = now()
    return {"state": 2 if phase == "done" else 1, "printProgress": int(frac * 100), "printLeftTime": int(PRINT - printed),
            "printFileName": "/usr/data/printer_data/gcodes/" + FILE, "layer": 0 if phase == "heat" else layer(frac),
            "TotalLayer": LAYERS, "nozzleTemp": "%.2f" % nozzle, "targetNozzleTemp": 220, "bedTemp0": "%.2f" % bed,
            "targetBedTemp0": 60, "err": {"errcode": 0, "key": 0}}


def creality_client(conn):
    f, lock = conn.makefile("rb"), threading.Lock()
    key = ""
    while True:
        line = f.readline().decode().strip()
        if not line:
            break
        if line.lower().startswith("sec-websocket-key:"):
            key = line.split(":", 1)[1].strip()
    accept = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
    conn.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                  "Sec-WebSocket-Accept: %s\r\n\r\n" % accept).encode())

    def beat():
        while True:
            time.sleep(10)
            ws_send(conn, lock, json.dumps({"ModeCode": "heart_beat", "msg": time.strftime("%Y-%m-%d %H:%M:%S")}))
    threading.Thread(target=beat, daemon=True).start()
    while True:
        b0, b1 = f.read(2)
        n = b1 & 127
        if n == 126:
            n = struct.unpack(">H", f.read(2))[0]
        elif n == 127:
            n = struct.unpack(">Q", f.read(8))[0]
        mask = f.read(4) if b1 & 128 else b"\0\0\0\0"
        data = bytes(c ^ mask[i % 4] for i, c in enumerate(f.read(n)))
        if b0 & 15 == 8:
            return
        try:
            asked = json.loads(data)
        except ValueError:
            continue
        if isinstance(asked, dict) and asked.get("method") == "get" and "ReqPrinterPara" in asked.get("params", {}):
            ws_send(conn, lock, json.dumps(creality_report()))


def creality(port):
    listener = socket.create_server(("127.0.0.1", port))

    def serve(conn):
        try:
            with conn:
                creality_client(conn)
        except (OSError, ValueError):
            pass
    while True:
        threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()


if __name__ == "__main__":
    a = argparse.ArgumentParser(description="Fake 3D printers on 127.0.0.1")
    a.add_argument("--offset", type=int, default=0, help="added to every port")
    a.add_argument("--serial", default="01P00A000000001", help="Bambu serial, the certificate's CN")
    a.add_argument("--code", default="12345678", help="Bambu access code and OctoPrint API key")
    o = a.parse_args()
    Web.code, Web.offset = o.code, o.offset
    servers = [ThreadingHTTPServer(("127.0.0.1", p + o.offset), Web) for p in (7125, 5000)]
    for s in servers:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    threading.Thread(target=creality, args=(9999 + o.offset,), daemon=True).start()
    threading.Thread(target=bambu, args=(8883 + o.offset, o.serial, o.code), daemon=True).start()
    print("fake printers on 127.0.0.1: bambu %d (serial %s, code %s), moonraker %d, octoprint %d, creality %d" % (
        8883 + o.offset, o.serial, o.code, 7125 + o.offset, 5000 + o.offset, 9999 + o.offset), flush=True)
    threading.Event().wait()
