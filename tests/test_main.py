"""Runs the reconstruction script from the build output as Run Reconstruction does."""
import os
import shutil
import subprocess
import sys
import tempfile
import unittest

import cv2
import numpy as np

BUILT_DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "_3DReconstrucction",
                          "bin", "Debug", "net48", "data")
WIDTH, HEIGHT, SHIFT = 320, 240, 16


class ReconstructionTest(unittest.TestCase):
    def setUp(self):
        # Copied into a fresh folder, as the start copies data/ to Documents\MyStereoApp\data.
        self.data_dir = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, self.data_dir)
        shutil.copy(os.path.join(BUILT_DATA, "main.py"), self.data_dir)
        os.mkdir(os.path.join(self.data_dir, "stereo"))

    def run_script(self):
        return subprocess.run([sys.executable, "main.py"], cwd=self.data_dir, capture_output=True, text=True)

    def save(self, name, image):
        cv2.imwrite(os.path.join(self.data_dir, "stereo", name), image, [cv2.IMWRITE_JPEG_QUALITY, 95])

    def test_shifted_pair_gives_point_cloud_at_expected_depth(self):
        # A red-and-green texture in 4 px blocks; the right camera sees it SHIFT px further left.
        texture = np.random.default_rng(1).integers(0, 256, (HEIGHT // 4, WIDTH // 4 + SHIFT), np.uint8)
        texture = np.kron(texture, np.ones((4, 4), np.uint8))
        colour = np.dstack([np.zeros_like(texture), texture, texture])
        self.save("left.jpg", colour[:, :WIDTH])
        self.save("right.jpg", colour[:, SHIFT:WIDTH + SHIFT])

        result = self.run_script()

        self.assertEqual(result.returncode, 0, result.stderr)
        self.assertIsNotNone(cv2.imread(os.path.join(self.data_dir, "disparity.png")))
        with open(os.path.join(self.data_dir, "point_cloud.ply")) as ply:
            lines = ply.read().splitlines()
        count = int(lines[2].split()[-1])
        vertices = np.loadtxt(lines[lines.index("end_header") + 1:])
        self.assertEqual(vertices.shape, (count, 6))
        self.assertIn(str(count), result.stdout)
        self.assertGreater(count, WIDTH * HEIGHT / 2)
        self.assertAlmostEqual(np.median(vertices[:, 2]), 0.8 * WIDTH / SHIFT, delta=0.5)
        # Colours are the left image's, in red, green, blue order.
        self.assertGreater(vertices[:, 3].mean(), vertices[:, 5].mean() + 50)

    def test_missing_images_are_named(self):
        result = self.run_script()
        self.assertNotEqual(result.returncode, 0)
        self.assertIn("left.jpg", result.stderr)
        self.assertEqual(len(result.stderr.splitlines()), 1)

        self.save("left.jpg", np.zeros((HEIGHT, WIDTH), np.uint8))
        result = self.run_script()
        self.assertNotEqual(result.returncode, 0)
        self.assertIn("right.jpg", result.stderr)
        self.assertNotIn("left.jpg", result.stderr)


if __name__ == "__main__":
    unittest.main()
