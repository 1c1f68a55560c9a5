#!/usr/bin/env python3
"""Packer for the native library archive that src/NativeBridge.cs ExtractNativeFiles unpacks
(the program reads it from the file named by the environment variable oQ).

    python3 pack.py ARCHIVE NAME=FILE [NAME=FILE ...]

Writes gzip of: Int32 entry count, then per entry Int32 name length, the UTF-8 name, Int32
content length, the content's SHA-256 (32 bytes) and the content; integers little-endian.
"""
import gzip, hashlib, struct, sys

def main(args):
    if len(args) < 2 or any("=" not in a for a in args[1:]):
        sys.exit(__doc__)
    data = struct.pack("<i", len(args) - 1)
    for entry in args[1:]:
        name, path = entry.split("=", 1)
        content = open(path, "rb").read()
        encoded = name.encode("utf-8")
        data += struct.pack("<i", len(encoded)) + encoded + struct.pack("<i", len(content)) + hashlib.sha256(content).digest() + content
    with gzip.open(args[0], "wb") as archive:
        archive.write(data)

main(sys.argv[1:])
