"""Builds a 3D point cloud from the rectified stereo pair in stereo/left.jpg and stereo/right.jpg.

Run in the data folder (MainWindow's Run Reconstruction does so). Writes disparity.png and
point_cloud.ply there. With no calibration, the focal length is taken as 0.8 x the image width,
the principal point as the image centre and the baseline as 1, so depth is in baseline units.
"""
import os
import sys

import cv2
import numpy as np

NUM_DISPARITIES = 64


def main():
    names = [os.path.join("stereo", name) for name in ("left.jpg", "right.jpg")]
    left, right = (cv2.imread(name) if os.path.isfile(name) else None for name in names)
    missing = [name for name, image in zip(names, (left, right)) if image is None]
    if missing:
        sys.stderr.write(" and ".join(missing) + " missing or unreadable: upload a stereo pair first.\n")
        return 1

    matcher = cv2.StereoSGBM_create(minDisparity=0, numDisparities=NUM_DISPARITIES, blockSize=5)
    gray_left = cv2.cvtColor(left, cv2.COLOR_BGR2GRAY)
    gray_right = cv2.cvtColor(right, cv2.COLOR_BGR2GRAY)
    # OpenCV returns the disparity in sixteenths of a pixel.
    disparity = matcher.compute(gray_left, gray_right).astype(np.float32) / 16.0

    height, width = gray_left.shape
    focal = 0.8 * width
    # Maps (x, y, d) to (x - cx, y - cy, f) / d, so that Z = f / d with a baseline of 1.
    q = np.float32([[1, 0, 0, -width / 2.0],
                    [0, 1, 0, -height / 2.0],
                    [0, 0, 0, focal],
                    [0, 0, 1, 0]])
    points = cv2.reprojectImageTo3D(disparity, q)
    kept = disparity > 0
    vertices = np.hstack([points[kept], cv2.cvtColor(left, cv2.COLOR_BGR2RGB)[kept]])

    cv2.imwrite("disparity.png", cv2.normalize(disparity, None, 0, 255, cv2.NORM_MINMAX, cv2.CV_8U))
    header = "\n".join(["ply", "format ascii 1.0", "element vertex %d" % len(vertices),
                        "property float x", "property float y", "property float z",
                        "property uchar red", "property uchar green", "property uchar blue",
                        "end_header"])
    np.savetxt("point_cloud.ply", vertices, fmt="%.4f %.4f %.4f %d %d %d", header=header, comments="")
    print("%d points written to disparity.png and point_cloud.ply" % len(vertices))
    return 0


if __name__ == "__main__":
    sys.exit(main())
