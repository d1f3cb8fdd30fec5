#!/usr/bin/env python3
"""Stand-in for a RENSALIN device (card reader, box or licence dongle) on UDP port 60970.

It answers what udpCommunication, Device, Devices/DeviceCollection, udpSearcher, NetScanner and
DongleLicense send: 32-byte packets as udpBuffer builds them (header, group, command, data length,
24 data bytes, BCC), plain or encoded with the site code, and replies in the same form.  The
packet format is written here on its own (not taken from the library), so that a fault in
udpBuffer's encoding shows up as a device that does not understand it.

    python3 stubs/rensalin_device.py STATEFILE [ADDRESS]

ADDRESS is 127.0.0.2 by default; 0.0.0.0 (inside a network namespace) also hears broadcasts.
The state is read from STATEFILE for every request and written back (as key=value lines) when a
request changes it, so a card is inserted or removed by editing the file.  Keys (missing = 0/""):

    sitecode=1234            site code; encoded requests are decoded with it (a dongle uses 999)
    deviceno=7               device number as the program shows it (sent zero-based on 0/16)
    name=Box Flur            device name (0/1, also the answer to searches), mac=0012AB34CD56,
    version=2.31             software version (0/3), decimals=2, protocol=3 (authentication)
    card_no=4711             inserted card, 0 = none; card_type=1 (1 = G-, 11 = G+, 16 = id card)
    card_sitecode=1234       site code on the card; card_value=12500 (device units, 1/1000 for money)
    card_error=0             error code of the last card (1 unknown ... 11 blocked, 12 empty-marked)
    ip.1201=192.168.1.50     IP setting read/written with group 0x12, command 0x01
    groups=5,10              group limits by index, in units of 10
    kst.1=20,500,Y,N,0,256   cost centre: period, total, PIN allowed, card allowed, group (from 0),
                             limit code (below 256 group index, 256 none, above 256: 256 + limit/10)
"""
import os, random, socket, struct, sys

PORT = 60970
IP_PKTINFO = getattr(socket, "IP_PKTINFO", 8)
CARD_IDS = "S-S+SPSMM0M1M2M7M8MPSCSKM6MTOKIDF-F+PPPG"  # device's two-letter id of card types 1..20


def load(path):
    state = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            line = line.strip()
            if line and not line.startswith("#") and "=" in line:
                key, value = line.split("=", 1)
                state[key.strip()] = value.strip()
    return state


def save(path, state):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        f.writelines("%s=%s\n" % kv for kv in state.items())
    os.replace(path + ".tmp", path)


def num(state, key):
    return int(state.get(key) or 0)


def bcc(buf):
    x = 0
    for b in buf[:31]:
        x ^= b
    return x


def decode(buf, sitecode, own):
    """Plain data of a request, or None when it cannot be decoded with this site code."""
    if buf[31] == bcc(buf):
        return bytearray(buf), False
    r = ((buf[31] - bcc(buf)) & 0xFF) ^ 0xA5
    c, d = (0x3C + (sitecode & 0xFF)) & 0xFF, (0x63 + (sitecode >> 8)) & 0xFF
    plain = bytearray(buf)
    prev = (own + r) & 0xFF
    for n in range(7, 31):  # each byte was mixed with the encoded byte before it
        key, mask = (c, 0xAA) if n & 1 else (d, 0x55)
        plain[n] = (((buf[n] ^ r) - key - prev) & 0xFF) ^ mask
        prev = buf[n]
    if sum(plain[7:31]) & 0xFFFF != plain[2] | plain[3] << 8:
        return None
    return plain, True


def encode(pkt, sitecode, own):
    total = sum(pkt[7:31]) & 0xFFFF
    pkt[2], pkt[3] = total & 0xFF, total >> 8
    r = (random.randrange(254) + 0xA6) & 0xFF
    c, d = (0x3C + (sitecode & 0xFF)) & 0xFF, (0x63 + (sitecode >> 8)) & 0xFF
    prev = (own + r) & 0xFF
    for n in range(7, 31):
        key, mask = (c, 0xAA) if n & 1 else (d, 0x55)
        pkt[n] = (((pkt[n] ^ mask) + key + prev) & 0xFF) ^ r
        prev = pkt[n]
    pkt[31] = ((r ^ 0xA5) + bcc(pkt)) & 0xFF


def card_binary(state):
    no, typ = num(state, "card_no"), num(state, "card_type")
    if typ == 0x10:  # id cards carry a 32-bit number
        return bytes([typ | 0x20]) + struct.pack("<I", no)
    sc = num(state, "card_sitecode")
    return bytes([typ, no & 0xFF, (no >> 8) & 0xFF, sc & 0xFF, ((sc >> 8) & 0x3F) | ((no >> 16) & 3) << 6])


def answer(state, write, grp, com, data):
    """Reply data (or data and a shorter length) for a request, None for no reply; may change state."""
    if (grp, com) == (18, 0):
        return struct.pack("<H", num(state, "sitecode"))
    if (grp, com) == (0, 16):
        return struct.pack("<H", num(state, "deviceno") - 1)
    if grp == 0 and com in (1, 2, 3):
        return state.get(("name", "mac", "version")[com - 1], "")[:23].encode("latin-1") + b"\0"
    if (grp, com) == (0, 5) and data[0] == 1:  # authentication: prove the challenge, hide the details
        plain = bytes([num(state, "decimals"), num(state, "protocol")]) + bytes.fromhex(state.get("mac", "0" * 12))
        plain += struct.pack("<H", num(state, "deviceno"))
        proof = bytes(((b ^ 0x5A) >> 4 | (b ^ 0x5A) << 4) & 0xFF for b in data[1:14])
        return b"\1" + proof + bytes((p + data[14 + i]) & 0xFF for i, p in enumerate(plain))
    if grp == 0xE0:
        return card(state, com, data)
    if (grp, com) == (19, 0):
        return struct.pack("<H", sum(1 for k in state if k.startswith("kst.")))
    if (grp, com) == (19, 65):  # group limit; the index is the first byte, both bytes are echoed
        groups = [int(g) for g in state.get("groups", "").split(",") if g.strip()]
        return bytes(data[:2]) + struct.pack("<H", groups[data[0]] if data[0] < len(groups) else 0)
    if (grp, com) == (19, 1):
        no = data[0] | data[1] << 8
        if "kst.%d" % no not in state:
            return bytes(data[:2]), 0  # no such cost centre: index echoed, no data
        period, total, pin, crd, group, limit = state["kst.%d" % no].split(",")
        flags = (0 if pin.strip() == "Y" else 0x20) | (0 if crd.strip() == "Y" else 0x10)
        period = int(period) & 0x7FFFF
        return struct.pack("<HHBHBHH", no, period & 0xFFFF, period >> 16 | flags,
                           int(total) & 0xFFFF, int(total) >> 16 & 0xFF, int(group), int(limit))
    key = "ip.%02X%02X" % (grp, com)
    if key in state:
        if write:
            state[key] = ".".join(str(b) for b in data[:4])
        return bytes(int(p) for p in state[key].split("."))
    return None


def card(state, com, data):
    no = num(state, "card_no")
    if com == 0x01:  # card info
        if num(state, "card_error"):
            return b"\x1f" + bytes(9)
        if no == 0:
            return bytes(10)
        typ = num(state, "card_type")
        ident = CARD_IDS[2 * typ - 2:2 * typ] if 1 <= typ <= 20 else "  "
        return card_binary(state) + struct.pack("<I", num(state, "card_value"))[:3] + ident.encode()
    if com in (0x21, 0x22, 0x23):  # set, subtract, add
        if no == 0 or bytes(data[:5]) != card_binary(state):
            return b""
        amount = data[5] | data[6] << 8 | data[7] << 16
        old = num(state, "card_value")
        new = {0x21: amount, 0x22: old - amount, 0x23: old + amount}[com]
        if 0 <= new <= 0xFFFFFF:
            state["card_value"] = str(new)
        return card_binary(state) + struct.pack("<I", num(state, "card_value"))[:3]
    if com == 0x41:  # give the card back
        if no == 0:
            return b""
        state["card_no"] = "0"
        return b"OK"
    if com == 0x0F:  # error of the last card
        code = num(state, "card_error")
        if code == 0:
            return bytes(4)
        return bytes([code]) + struct.pack("<IH", no, num(state, "deviceno"))
    return None


def main():
    path = sys.argv[1]
    address = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.2"
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.IPPROTO_IP, IP_PKTINFO, 1)
    s.bind((address, PORT))
    print("listening on %s:%d, state %s" % (address, PORT, path), flush=True)
    while True:
        buf, anc, _, peer = s.recvmsg(64, socket.CMSG_SPACE(12))
        if len(buf) != 32 or chr(buf[0]) not in "RW":
            continue
        own = next(c[7] for lvl, typ, c in anc if typ == IP_PKTINFO)  # our address the request came to
        try:
            state = load(path)
        except OSError:
            continue
        before = dict(state)
        req = decode(buf, num(state, "sitecode"), own)
        if req is None:
            print("%s: cannot decode (other site code?)" % peer[0], flush=True)
            continue
        req, encoded = req
        data = answer(state, buf[0] == ord("W"), req[4], req[5], req[7:31])
        if isinstance(data, bytes):
            data = data, len(data)
        print("%s: %s %02X/%02X %s -> %s" % (peer[0], "WRIT" if buf[0] == ord("W") else "READ", req[4], req[5],
              "encoded" if encoded else "plain", "no reply" if data is None else "%d bytes" % data[1]), flush=True)
        if data is None:
            continue
        if state != before:
            save(path, state)
        pkt = bytearray(b"DATA" + bytes([req[4], req[5], data[1]]) + data[0].ljust(24, b"\0") + b"\0")
        if encoded:
            encode(pkt, num(state, "sitecode"), own)
        else:
            pkt[31] = bcc(pkt)
        s.sendto(bytes(pkt), peer)


if __name__ == "__main__":
    main()
