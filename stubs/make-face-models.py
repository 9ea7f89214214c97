#!/usr/bin/python3
"""Stand-in for the SCRFD face detector and ArcFace w600k_r50 recognition models, used for runs and tests.

No weights are fetched: this script writes two small ONNX graphs of plain operators with the input
and output names and shapes the app reads (ScrfdDetector, ArcFaceEmbedder), plus the ArcFace
self-test reference vector.

  SCRFD   ScrfdDet10g.onnx        "input.1" [1,3,640,640] -> score_8/16/32 [N,1], bbox_8/16/32 [N,4],
                                  kps_8/16/32 [N,10] (N = (640/stride)^2 * 2 anchors)
  ArcFace ArcFaceW600kR50.onnx    "input.1" [1,3,112,112] -> "683" [1,512]

The stand-in detector really looks at the picture: a pixel is "skin" when red clearly exceeds blue,
and a cell scores high when the 8*stride window centred on it is full of skin while the ring
around it (out to 12*stride) is not. So a skin-coloured disc of about 64/128/256 input pixels on a
grey background is found at stride 8/16/32; its box is the 8*stride window and its five keypoints
sit at fixed places inside it. The stand-in embedder pools the aligned 112x112 crop to 16x16 and
projects it with a fixed random matrix, so alike crops get alike vectors.

Usage (Debian: python3-onnx, python3-numpy):
  /usr/bin/python3 stubs/make-face-models.py <app dir>/Assets/Models
"""
import json
import os
import sys

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

STRIDES = (8, 16, 32)
INPUT = 640
# Keypoints in stride units from the anchor centre: left eye, right eye, nose, mouth left, mouth right.
KPS = [-1.4, -0.8, 1.4, -0.8, 0.0, 0.4, -1.1, 1.8, 1.1, 1.8]


def const(name, arr):
    return numpy_helper.from_array(np.asarray(arr), name)


def make_scrfd(path):
    nodes, inits = [], []
    inits += [
        const("skin_w", np.array([4.0, 0.0, -4.0], np.float32).reshape(1, 3, 1, 1)),
        const("skin_b", np.array([-1.0], np.float32)),
        const("zero", np.array(0.0, np.float32)),
        const("one", np.array(1.0, np.float32)),
        const("anchor_gain", np.array([[1.0, 0.9]], np.float32)),
        const("box_dist", np.full((1, 4), 4.0, np.float32)),
        const("kps_off", np.array([KPS], np.float32)),
    ]
    # skin mask in [0,1]: clip(4*(R-B) - 1); then 8x8 mean -> 80x80 map
    nodes += [
        helper.make_node("Conv", ["input.1", "skin_w", "skin_b"], ["skin_raw"]),
        helper.make_node("Clip", ["skin_raw", "zero", "one"], ["skin"]),
        helper.make_node("AveragePool", ["skin"], ["coarse"], kernel_shape=[8, 8], strides=[8, 8]),
    ]
    score_names, box_names, kps_names = [], [], []
    for s in STRIDES:
        c = s // 8          # stride in coarse cells
        k_in, k_out = s, s * 3 // 2
        pin, pout = k_in // 2, k_out // 2
        n = (INPUT // s) ** 2
        inits += [
            const(f"shape_{s}", np.array([n, 1], np.int64)),
            const(f"shape2_{s}", np.array([n * 2, 1], np.int64)),
            const(f"bshape_{s}", np.array([n * 2, 4], np.int64)),
            const(f"kshape_{s}", np.array([n * 2, 10], np.int64)),
            const(f"w_in_{s}", np.array(k_in * k_in, np.float32)),
            const(f"w_ring_{s}", np.array(k_out * k_out - k_in * k_in, np.float32)),
            const(f"w_out_{s}", np.array(k_out * k_out, np.float32)),
        ]
        nodes += [
            helper.make_node("AveragePool", ["coarse"], [f"in_{s}"], kernel_shape=[k_in, k_in], strides=[c, c],
                             pads=[pin, pin, pin - c, pin - c], count_include_pad=1),
            helper.make_node("AveragePool", ["coarse"], [f"out_{s}"], kernel_shape=[k_out, k_out], strides=[c, c],
                             pads=[pout, pout, pout - c, pout - c], count_include_pad=1),
            # ring mean = (sum_out - sum_in) / (area_out - area_in)
            helper.make_node("Mul", [f"out_{s}", f"w_out_{s}"], [f"sout_{s}"]),
            helper.make_node("Mul", [f"in_{s}", f"w_in_{s}"], [f"sin_{s}"]),
            helper.make_node("Sub", [f"sout_{s}", f"sin_{s}"], [f"sring_{s}"]),
            helper.make_node("Div", [f"sring_{s}", f"w_ring_{s}"], [f"ring_{s}"]),
            helper.make_node("Sub", [f"in_{s}", f"ring_{s}"], [f"diff_{s}"]),
            helper.make_node("Clip", [f"diff_{s}", "zero", "one"], [f"cell_{s}"]),
            helper.make_node("Reshape", [f"cell_{s}", f"shape_{s}"], [f"col_{s}"]),
            helper.make_node("Mul", [f"col_{s}", "anchor_gain"], [f"pair_{s}"]),
            helper.make_node("Reshape", [f"pair_{s}", f"shape2_{s}"], [f"score_{s}"]),
            helper.make_node("Expand", ["box_dist", f"bshape_{s}"], [f"bbox_{s}"]),
            helper.make_node("Expand", ["kps_off", f"kshape_{s}"], [f"kps_{s}"]),
        ]
        score_names.append((f"score_{s}", [n * 2, 1]))
        box_names.append((f"bbox_{s}", [n * 2, 4]))
        kps_names.append((f"kps_{s}", [n * 2, 10]))
    outputs = [helper.make_tensor_value_info(nm, TensorProto.FLOAT, shp)
               for nm, shp in score_names + box_names + kps_names]
    graph = helper.make_graph(nodes, "scrfd_standin",
                              [helper.make_tensor_value_info("input.1", TensorProto.FLOAT, [1, 3, INPUT, INPUT])],
                              outputs, inits)
    save(graph, path)


def arcface_weights():
    rng = np.random.default_rng(600)
    return (rng.standard_normal((768, 512)) / np.sqrt(768)).astype(np.float32)


def make_arcface(path):
    w = arcface_weights()
    nodes = [
        helper.make_node("AveragePool", ["input.1"], ["pooled"], kernel_shape=[7, 7], strides=[7, 7]),
        helper.make_node("Reshape", ["pooled", "flat_shape"], ["flat"]),
        helper.make_node("MatMul", ["flat", "proj"], ["683"]),
    ]
    inits = [const("flat_shape", np.array([1, 768], np.int64)), const("proj", w)]
    graph = helper.make_graph(nodes, "arcface_standin",
                              [helper.make_tensor_value_info("input.1", TensorProto.FLOAT, [1, 3, 112, 112])],
                              [helper.make_tensor_value_info("683", TensorProto.FLOAT, [1, 512])], inits)
    save(graph, path)
    return w


def save(graph, path):
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)],
                              producer_name="jalravex-stubs")
    model.ir_version = 8
    onnx.checker.check_model(model)
    onnx.save(model, path)
    print("wrote", path)


def write_reference(w, path):
    """Output of the stand-in ArcFace on ArcFaceEmbedder's self-test gradient input."""
    n = 112
    x = np.arange(n, dtype=np.float32)
    r = np.tile(x / (n - 1) * 255, (n, 1))
    g = r.T.copy()
    b = np.full((n, n), 128.0, np.float32)
    img = (np.stack([r, g, b]) - 127.5) / 127.5
    pooled = img.reshape(3, 16, 7, 16, 7).mean(axis=(2, 4)).reshape(1, 768)
    out = pooled @ w
    with open(path, "w") as f:
        json.dump({"output_first_8": [float(v) for v in out[0, :8]]}, f, indent=2)
    print("wrote", path)


def main():
    out = sys.argv[1] if len(sys.argv) > 1 else os.path.join("Assets", "Models")
    os.makedirs(out, exist_ok=True)
    make_scrfd(os.path.join(out, "ScrfdDet10g.onnx"))
    w = make_arcface(os.path.join(out, "ArcFaceW600kR50.onnx"))
    write_reference(w, os.path.join(out, "ArcFaceReferenceVector.json"))


if __name__ == "__main__":
    main()
