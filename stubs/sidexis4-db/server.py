#!/usr/bin/python3
"""Stand-in for the imaging program's version 4 database server (a host's server, not to be had
here). Answers the REST calls of Sidexis4DatabaseManager on its legacy path (below 4.3):
v1 to v3 under /evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5. Patients and media come from
seed.json; image pixels and volume voxels are computed from the stored sizes, uploaded raster
images keep their pixels. Needs Debian's python3-pil.
Usage: server.py [--port N] [--seed FILE]"""
import argparse, io, json, re, threading, uuid, zlib
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs
from PIL import Image

ROOT = "/evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5"
LOCK = threading.Lock()
PATIENTS = []
PENDING = {}  # upload token -> raster image description


def media_pixels(m):
    """The media's image: uploaded pixels, or a gradient computed from its size."""
    if "pixels" in m:
        return Image.frombytes("RGB", (m["width"], m["height"]), m["pixels"])
    w, h = m["width"], m["height"]
    img = Image.new("RGB", (w, h))
    img.putdata([(x * 255 // max(1, w - 1), y * 255 // max(1, h - 1), (x ^ y) & 255) for y in range(h) for x in range(w)])
    return img


def volume_bytes(m):
    """16-bit little-endian voxels computed from the position: a ramp along x, y and z."""
    x, y, z = m["voxels"]
    out = bytearray()
    for k in range(z):
        for j in range(y):
            out += b"".join(((i + j + k) * 8 % 4096).to_bytes(2, "little") for i in range(x))
    return bytes(out)


def patient_json(p):
    dates = [m["created"] for m in p["media"]]
    return {"id": p["id"], "cardId": p["cardId"], "firstName": p["firstName"], "lastName": p["lastName"],
            "sex": p["sex"], "birthDate": p["birthDate"], "lastMediaDate": max(dates) if dates else "0001-01-01T00:00:00",
            "attendingDoctor": p["attendingDoctor"]}


def media_json(m):
    return {"id": m["id"], "containerHash": m["containerHash"], "name": m["name"], "creationTimeStamp": m["created"],
            "descriptor": {"logicalName": m["logicalName"], "classicTakeType": m["classicTakeType"]},
            "isXRay": m["logicalName"].startswith("XRay"),
            "findings": [{"description": f["description"], "anatomicRegions": f["anatomicRegions"]} for f in m.get("findings", [])]}


def find_media(media_id, container_hash=None):
    for p in PATIENTS:
        for m in p["media"]:
            if m["id"] == media_id and (container_hash is None or str(m["containerHash"]) == container_hash):
                return p, m
    return None, None


def find_patient(patient_id):
    return next((p for p in PATIENTS if p["id"] == patient_id), None)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, body=b"", ctype="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        url = urlsplit(self.path)
        if not url.path.startswith(ROOT):
            return None, None, None
        rest = url.path[len(ROOT):].strip("/")
        version = "v1"
        if re.match(r"v[234](/|$)", rest):
            version, _, rest = rest.partition("/")
        return version, rest, {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}

    def do_GET(self):
        version, path, q = self.route()
        with LOCK:
            if path is None:
                return self.reply(404, {"error": "unknown path"})
            if path == "":
                return self.reply(200, {"server": "database server stand-in"})
            if path in ("patient", "patient/list"):
                return self.patients(q, path == "patient/list")
            m = re.fullmatch(r"patient/([^/]+)/media", path) or re.fullmatch(r"media/list", path)
            if m:
                p = find_patient(m.group(1) if m.groups() else q.get("patient"))
                return self.reply(200, [media_json(x) for x in p["media"]]) if p else self.reply(404, {"error": "no patient"})
            if path == "media":
                _, media = find_media(q.get("id"), q.get("containerHash"))
                return self.image(media, q.get("format"))
            m = re.fullmatch(r"media/([^/]+)/header", path)
            if m:
                _, media = find_media(m.group(1))
                if not media or "voxels" not in media:
                    return self.reply(404, {"error": "no volume"})
                x, y, z = media["voxels"]
                return self.reply(200, {"voxelCountX": x, "voxelCountY": y, "voxelCountZ": z, "voxelSizeX": 0.16, "voxelSizeY": 0.16,
                                        "voxelSizeZ": 0.16, "bitsPerVoxel": 16, "dataBitsPerVoxel": 12, "compressionType": "None"})
            m = re.fullmatch(r"patient/([^/]+)/media/([^_/]+)_(\d+)", path)
            if m:
                _, media = find_media(m.group(2), m.group(3))
                if q.get("format") == "genericVolume":
                    if not media or "voxels" not in media:
                        return self.reply(404, {"error": "no volume"})
                    return self.reply(200, volume_bytes(media), "application/octet-stream")
                return self.image(media, q.get("format"))
            return self.reply(404, {"error": "unknown path"})

    def patients(self, q, legacy_list):
        found = [p for p in PATIENTS if p["lastName"].lower().startswith(q.get("lastName", "").replace("*", "").lower())]
        key = {"lastName": lambda p: p["lastName"].lower(), "dateOfLastMedia": lambda p: patient_json(p)["lastMediaDate"]}.get(q.get("orderBy"))
        if key:
            found.sort(key=key, reverse=q.get("orderDirection") == "desc")
        size, index = int(q.get("pageSize", 0)), int(q.get("pageIndex", 0))
        page = found[index * size:(index + 1) * size] if size > 0 else found
        items = [patient_json(p) for p in page]
        return self.reply(200, items if legacy_list else {"overallCount": len(found), "patients": items})

    def image(self, media, fmt):
        if not media or "voxels" in media:
            return self.reply(404, {"error": "no image"})
        img = media_pixels(media)
        if fmt == "preview":
            img.thumbnail((160, 160))
        elif fmt not in ("jpg", None):
            return self.reply(400, {"error": "format " + str(fmt)})
        out = io.BytesIO()
        img.save(out, "JPEG", quality=90)
        return self.reply(200, out.getvalue(), "image/jpeg")

    def do_POST(self):
        version, path, q = self.route()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with LOCK:
            if path == "media/rasterImage":
                info = json.loads(body)
                if not find_patient(info.get("patientLogicalName")):
                    return self.reply(404, {"error": "no patient"})
                token = uuid.uuid4().hex
                PENDING[token] = info
                return self.reply(200, {"UploadUrl": "http://%s%s/%s/media/rasterImage/%s" % (self.headers["Host"], ROOT, version, token)})
            m = re.fullmatch(r"media/rasterImage/(\w+)", path or "")
            if m and m.group(1) in PENDING:
                info = PENDING.pop(m.group(1))
                raster = info["rasterImage"]
                w, h, stride = raster["sizeX"], raster["sizeY"], raster["stride"]
                if raster["pixelFormat"] not in ("Bgr24", 2) or len(body) < stride * h:
                    return self.reply(400, {"error": "pixel data does not match the raster image"})
                rows = b"".join(body[r * stride:r * stride + w * 3] for r in range(h))
                rgb = Image.frombytes("RGB", (w, h), rows, "raw", "BGR").tobytes()
                patient = find_patient(info["patientLogicalName"])
                media_id = str(uuid.uuid4())
                patient["media"].append({"id": media_id, "containerHash": zlib.crc32(rgb), "name": info.get("comment", "Upload"),
                                         "created": datetime.now().strftime("%Y-%m-%dT%H:%M:%S"),
                                         "logicalName": info["descriptorLogicalName"], "classicTakeType": "",
                                         "width": w, "height": h, "pixels": rgb})
                return self.reply(200, {"id": media_id})
            return self.reply(404, {"error": "unknown path"})

    def log_message(self, fmt, *args):
        print("db stand-in: " + fmt % args, flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--seed", default=__file__.rsplit("/", 1)[0] + "/seed.json")
    args = parser.parse_args()
    PATIENTS.extend(json.load(open(args.seed))["patients"])
    print("database server stand-in on http://localhost:%d%s" % (args.port, ROOT), flush=True)
    ThreadingHTTPServer(("localhost", args.port), Handler).serve_forever()
