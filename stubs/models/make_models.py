#!/usr/bin/env python3
"""Writes the stand-in ONNX models of the scan model package: lc100, gcnet, drnet and u2netp.

The trained models can't be had, so each stand-in is a small graph of plain operators that
computes its answer from its input, with the input and output contracts that ScanAiModels and
ScanPaperSegmentation expect. The protobuf is written by hand, so nothing beyond Python is needed.
Usage: make_models.py OUTPUT_FOLDER
"""
import os
import struct
import sys


def varint(value):
    out = bytearray()
    value &= (1 << 64) - 1
    while True:
        byte = value & 0x7F
        value >>= 7
        out.append(byte | (0x80 if value else 0))
        if not value:
            return bytes(out)


def field(number, value):
    """One protobuf field: int as varint, float as fixed32, bytes/str/list of parts as length-delimited."""
    if isinstance(value, float):
        return varint(number << 3 | 5) + struct.pack("<f", value)
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    if isinstance(value, str):
        value = value.encode()
    if isinstance(value, list):
        value = b"".join(value)
    return varint(number << 3 | 2) + varint(len(value)) + value


def tensor(name, dims, values, data_type=1):
    """A FLOAT (1) or INT64 (7) initializer."""
    raw = struct.pack("<%d%s" % (len(values), "f" if data_type == 1 else "q"), *values)
    return [field(1, d) for d in dims] + [field(2, data_type), field(8, name), field(9, raw)]


def attribute(name, value):
    if isinstance(value, float):
        return [field(1, name), field(2, value), field(20, 1)]
    if isinstance(value, int):
        return [field(1, name), field(3, value), field(20, 2)]
    return [field(1, name)] + [field(8, v) for v in value] + [field(20, 7)]


def node(op, inputs, outputs, **attributes):
    parts = [field(1, i) for i in inputs] + [field(2, o) for o in outputs] + [field(4, op)]
    return parts + [field(5, attribute(k, v)) for k, v in attributes.items()]


def value_info(name, dims):
    shape = [field(1, [field(1, d)] if isinstance(d, int) else [field(2, d)]) for d in dims]
    return [field(1, name), field(2, [field(1, [field(1, 1), field(2, shape)])])]


def model(name, nodes, initializers, inputs, outputs):
    graph = [field(1, n) for n in nodes] + [field(2, name)] + [field(5, t) for t in initializers]
    graph += [field(11, value_info(*i)) for i in inputs] + [field(12, value_info(*o)) for o in outputs]
    return b"".join([field(1, 7), field(2, "scan-helper stand-in"), field(7, graph), field(8, [field(2, 13)])])


def scalar(name, value):
    return tensor(name, [], [value])


def paper_score(source, size):
    """Closes dark print narrower than size (dilate, then erode), scales the result to its share
    of the way from its darkest to its brightest value, and maps shares above one half onto 0..1
    at the steepness of its initializers: 1 on paper, 0 off it, and 0 everywhere on a flat image."""
    pool = dict(kernel_shape=[size, size], pads=[size // 2] * 4, strides=[1, 1])
    return [
        node("MaxPool", [source], ["dilated"], **pool),
        node("Neg", ["dilated"], ["negated"]),
        node("MaxPool", ["negated"], ["eroded"], **pool),
        node("Neg", ["eroded"], ["closed"]),
        node("ReduceMin", ["closed"], ["low"], axes=[2, 3], keepdims=1),
        node("ReduceMax", ["closed"], ["high"], axes=[2, 3], keepdims=1),
        node("Sub", ["closed", "low"], ["lifted"]),
        node("Sub", ["high", "low"], ["range"]),
        node("Add", ["range", "tiny"], ["divisor"]),
        node("Div", ["lifted", "divisor"], ["share"]),
        node("Sub", ["share", "half"], ["centred"]),
        node("Mul", ["centred", "steepness"], ["scaled"]),
        node("Clip", ["scaled", "zero", "one"], ["paper"]),
    ]


def paper_initializers(steepness):
    return [scalar("half", 0.5), scalar("tiny", 0.001), scalar("zero", 0.0), scalar("one", 1.0), scalar("steepness", steepness)]


def lc100():
    """[1,3,256,256] in 0..1 -> four 128x128 heatmaps for the top-left, top-right, bottom-right and
    bottom-left corner of the bright page: the share of paper in the four quadrants around each
    cell, high in the quadrant that points into the page and low in the other three, squared so
    that the half answers along a side fall away."""
    reach = 4
    size = 2 * reach + 1
    quadrants = ["upLeft", "upRight", "downRight", "downLeft"]
    weights = [0.0] * (4 * size * size)
    for channel, (top, left) in enumerate([(0, 0), (0, reach + 1), (reach + 1, reach + 1), (reach + 1, 0)]):
        for row in range(top, top + reach):
            for column in range(left, left + reach):
                weights[channel * size * size + row * size + column] = 1.0 / (reach * reach)
    nodes = [
        node("ReduceMean", ["image"], ["gray"], axes=[1], keepdims=1),
        node("AveragePool", ["gray"], ["small"], kernel_shape=[2, 2], strides=[2, 2]),
    ] + paper_score("small", 5) + [
        node("Conv", ["paper", "shares"], ["neighbours"], kernel_shape=[size, size], pads=[reach] * 4),
        node("Split", ["neighbours"], ["paper" + q for q in quadrants], axis=1),
        node("Sub", ["one", "neighbours"], ["empty"]),
        node("Split", ["empty"], ["empty" + q for q in quadrants], axis=1),
    ]
    corners = []
    for inward in ["downRight", "downLeft", "upLeft", "upRight"]:
        others = ["empty" + q for q in quadrants if q != inward]
        name = "corner" + inward
        nodes += [node("Mul", ["paper" + inward, others[0]], [name + "1"]), node("Mul", [name + "1", others[1]], [name + "2"]),
                  node("Mul", [name + "2", others[2]], [name + "3"]), node("Mul", [name + "3", name + "3"], [name])]
        corners.append(name)
    nodes.append(node("Concat", corners, ["heatmaps"], axis=1))
    initializers = paper_initializers(16.0) + [tensor("shares", [4, 1, size, size], weights)]
    return model("lc100", nodes, initializers, [("image", [1, 3, 256, 256])], [("heatmaps", [1, 4, 128, 128])])


def gcnet():
    """[1,3,H,W] -> the paper background: a light blur, so that the bright ringing beside sharp
    print does not count as paper, a local maximum that removes the print, then a local mean."""
    nodes = [
        node("AveragePool", ["image"], ["blurred"], kernel_shape=[5, 5], pads=[2] * 4, strides=[1, 1], count_include_pad=0),
        node("MaxPool", ["blurred"], ["lightest"], kernel_shape=[15, 15], pads=[7] * 4, strides=[1, 1]),
        node("AveragePool", ["lightest"], ["background"], kernel_shape=[15, 15], pads=[7] * 4, strides=[1, 1], count_include_pad=0),
    ]
    return model("gcnet", nodes, [], [("image", [1, 3, "height", "width"])], [("background", [1, 3, "height", "width"])])


def drnet():
    """[1,6,H,W] (source planes, then source / background) -> the page without shading: the ratio planes."""
    initializers = [tensor("starts", [1], [3], 7), tensor("ends", [1], [6], 7), tensor("axes", [1], [1], 7)]
    nodes = [node("Slice", ["guided", "starts", "ends", "axes"], ["page"])]
    return model("drnet", nodes, initializers, [("guided", [1, 6, "height", "width"])], [("page", [1, 3, "height", "width"])])


def u2netp():
    """"input.1" [1,3,320,320] (normalised R,G,B) -> "1959" [1,1,320,320]: 1 on paper, 0 off it,
    soft along the page's edge so that the enlarged mask follows the edge between the cells; a
    cell counts as paper (0.5) when three quarters of it are, and the score is then narrowed by
    one cell so that the blurred rim of the page is left to the cleanup."""
    std = [0.229, 0.224, 0.225]
    mean = [0.485, 0.456, 0.406]
    nodes = [node("Conv", ["input.1", "unnormalise", "offset"], ["gray"], kernel_shape=[1, 1])]
    nodes += paper_score("gray", 9) + [
        node("Neg", ["paper"], ["background"]),
        node("MaxPool", ["background"], ["widened"], kernel_shape=[3, 3], pads=[1] * 4, strides=[1, 1]),
        node("Neg", ["widened"], ["1959"]),
    ]
    initializers = paper_initializers(2.0) + [tensor("unnormalise", [1, 3, 1, 1], [s / 3 for s in std]), tensor("offset", [1], [sum(mean) / 3])]
    return model("u2netp", nodes, initializers, [("input.1", [1, 3, 320, 320])], [("1959", [1, 1, 320, 320])])


def main():
    folder = sys.argv[1]
    os.makedirs(folder, exist_ok=True)
    for name, build in [("lc100", lc100), ("gcnet", gcnet), ("drnet", drnet), ("u2netp", u2netp)]:
        with open(os.path.join(folder, name + ".onnx"), "wb") as handle:
            handle.write(build())


if __name__ == "__main__":
    main()
