#!/usr/bin/env python3
"""A plain placeholder fixture: writes the floodlight's mesh and two blank pictures.

Writes GameData/NaturalLight/PluginData/floodlight.mesh (NLMESH01, as
FloodlightModel.Load in src/EditorFilm.cs reads it) and the blank placeholder
pictures floodlight_colour.png (mid grey) and floodlight_normal.png (flat).
The fixture is two boxes: a stand (base plate and post) and a head whose open
front holds a reflector, a bulb and a glass pane, facing +z, in metres.
Standard library only; run it from anywhere.
"""
import os
import struct
import zlib

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..")
OUT = os.path.join(ROOT, "GameData", "NaturalLight", "PluginData")

# each face: its normal and two axes u, v with u x v = normal, so that the
# corners (-u-v, +u-v, +u+v, -u+v) wind clockwise seen from the front
FACES = {
    "+x": ((1, 0, 0), (0, 0, -1), (0, 1, 0)),
    "-x": ((-1, 0, 0), (0, 0, 1), (0, 1, 0)),
    "+y": ((0, 1, 0), (0, 0, 1), (1, 0, 0)),
    "-y": ((0, -1, 0), (1, 0, 0), (0, 0, 1)),
    "+z": ((0, 0, 1), (1, 0, 0), (0, 1, 0)),
    "-z": ((0, 0, -1), (-1, 0, 0), (0, 1, 0)),
}


def quad(verts, centre, size, face):
    """Adds one rectangle of the given size (x, y, z extents) and returns its six indices."""
    n, u, v = FACES[face]
    half = [s / 2 for s in size]
    su = sum(abs(a) * h for a, h in zip(u, half))
    sv = sum(abs(a) * h for a, h in zip(v, half))
    first = len(verts)
    for cu, cv, uv in ((-1, -1, (0, 0)), (1, -1, (1, 0)), (1, 1, (1, 1)), (-1, 1, (0, 1))):
        p = tuple(c + cu * su * a + cv * sv * b for c, a, b in zip(centre, u, v))
        verts.append((p, n, u + (1,), uv))
    return [first, first + 1, first + 2, first, first + 2, first + 3]


def box(verts, centre, size, skip=()):
    """Adds a box's faces (but those named in skip) and returns their indices."""
    idx = []
    for face, (n, _, _) in FACES.items():
        if face in skip:
            continue
        c = tuple(m + a * s / 2 for m, a, s in zip(centre, n, size))
        idx += quad(verts, c, size, face)
    return idx


def text(s):
    b = s.encode("utf-8")
    return struct.pack("<H", len(b)) + b


def piece(name, position, verts=(), subs=()):
    out = text(name) + struct.pack("<3f", *position) + bytes(16)  # 16 bytes the reader skips
    out += struct.pack("<I", len(verts))
    for p, n, t, uv in verts:
        out += struct.pack("<12f", *p, *n, *t, *uv)
    out += struct.pack("<I", len(subs))
    for material, idx in subs:
        out += text(material) + struct.pack("<I", len(idx)) + struct.pack("<%dI" % len(idx), *idx)
    return out


def png(path, rgb, size=4):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * size for _ in range(size))
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def main():
    os.makedirs(OUT, exist_ok=True)

    # the stand, from the ground up: a 0.5 m base plate and a 0.7 m post
    stand = []
    paint = box(stand, (0, 0.025, 0), (0.5, 0.05, 0.5)) + box(stand, (0, 0.4, 0), (0.1, 0.7, 0.1))

    # the head, about its pivot 0.8 m up: a 0.44 x 0.3 x 0.3 m housing open at
    # the front, its reflector at the back, a small bulb and the glass pane
    head = []
    housing = box(head, (0, 0, 0), (0.44, 0.3, 0.3), skip=("+z",))
    reflector = quad(head, (0, 0, -0.14), (0.42, 0.28, 0), "+z")
    bulb = box(head, (0, 0, -0.08), (0.06, 0.06, 0.1))
    glass = quad(head, (0, 0, 0.15), (0.44, 0.3, 0), "+z")

    blob = b"NLMESH01" + struct.pack("<I", 3)
    blob += piece("stand", (0, 0, 0), stand, [("paint", paint)])
    blob += piece("head", (0, 0.8, 0), head,
                  [("paint", housing), ("reflector", reflector), ("bulb", bulb), ("glass", glass)])
    blob += piece("glass", (0, 0, 0.16))  # a mark: where the light leaves the head
    with open(os.path.join(OUT, "floodlight.mesh"), "wb") as f:
        f.write(blob)

    png(os.path.join(OUT, "floodlight_colour.png"), (128, 128, 128))
    png(os.path.join(OUT, "floodlight_normal.png"), (128, 128, 255))


if __name__ == "__main__":
    main()
