#!/usr/bin/env python3
"""Hides the libjpeg symbols that libOpenCvSharpExtern.so bundles and exports.

The bundled libjpeg is API version 70. Mono loads native libraries RTLD_GLOBAL, so libgdiplus
(built for Debian's libjpeg 62) would bind to these copies and every JPEG would fail in
LoadOrientedImage with "Wrong JPEG library version: library is 70, caller expects 62". Setting
the hidden bit (0x8000) in the .gnu.version entry of each defined dynamic symbol that Debian's
libjpeg.so.62 also defines makes versioned references from other libraries skip these copies,
while OpenCV's own references still reach them.
Usage: hide-bundled-jpeg.py LIBRARY [LIBJPEG62]
"""
import glob
import struct
import sys


def sections(data):
    shoff, = struct.unpack_from("<Q", data, 0x28)
    shentsize, shnum = struct.unpack_from("<HH", data, 0x3A)
    result = {}
    for index in range(shnum):
        _, kind, _, _, offset, size, link, _, _, entsize = struct.unpack_from("<IIQQQQIIQQ", data, shoff + index * shentsize)
        result.setdefault(kind, []).append((offset, size, link, entsize, index))
    return result, shoff, shentsize


def dynamic_symbols(data):
    """Yields (index, name, defined) for each .dynsym entry, and the .gnu.version offset."""
    table, shoff, shentsize = sections(data)
    offset, size, link, entsize, _ = table[11][0]  # SHT_DYNSYM
    strtab, = struct.unpack_from("<Q", data, shoff + link * shentsize + 0x18)
    versions = table.get(0x6FFFFFFF, [(None,)])[0][0]  # SHT_GNU_versym
    symbols = []
    for index in range(size // entsize):
        name, _, _, shndx = struct.unpack_from("<IBBH", data, offset + index * entsize)
        end = data.index(b"\0", strtab + name)
        symbols.append((index, data[strtab + name:end].decode(), shndx != 0))
    return symbols, versions


def main():
    path = sys.argv[1]
    references = sys.argv[2:] or glob.glob("/usr/lib/*-linux-gnu/libjpeg.so.62")
    if not references:
        print("no libjpeg.so.62 here: nothing to hide %s from" % path)
        return
    reference = references[0]
    with open(reference, "rb") as handle:
        names = {name for _, name, defined in dynamic_symbols(handle.read())[0] if defined and name}
    with open(path, "rb") as handle:
        data = bytearray(handle.read())
    symbols, versions = dynamic_symbols(data)
    hidden = 0
    for index, name, defined in symbols:
        if defined and name in names:
            entry, = struct.unpack_from("<H", data, versions + index * 2)
            struct.pack_into("<H", data, versions + index * 2, entry | 0x8000)
            hidden += 1
    with open(path, "wb") as handle:
        handle.write(data)
    print("hid %d libjpeg symbols in %s" % (hidden, path))


if __name__ == "__main__":
    main()
