/*
 * Opens two USB cameras with OpenCV, shows their live frames in two windows, and saves a matching
 * pair of JPEG files each time 'c' is pressed. The constructor creates the output folder so the
 * capture loop can write to it, and the capture method runs until 'q' is pressed, blocking its
 * caller for the whole preview.
 */
using System;
using System.IO;
using OpenCvSharp;

namespace _3DReconstrucction.DualCameraNotebookApp
{
    public class CameraConnection
    {
        private readonly string saveDir = @"C:\Captured";

        public CameraConnection()
        {
            Directory.CreateDirectory(saveDir);
        }

        public void OpenUsbCamerasAndCapture()
        {
            int cam1Id = 1;
            int cam2Id = 2;

            // Both devices are opened before either is checked, and the using blocks release them
            // on every exit path, including the exceptions thrown below.
            using (var capture1 = new VideoCapture(cam1Id, VideoCaptureAPIs.ANY))
            using (var capture2 = new VideoCapture(cam2Id, VideoCaptureAPIs.ANY))
            {
                if (!capture1.IsOpened())
                    throw new Exception($"Camera {cam1Id} is not connected or cannot be accessed.");

                if (!capture2.IsOpened())
                    throw new Exception($"Camera {cam2Id} is not connected or cannot be accessed.");

                using (var frame1 = new Mat())
                using (var frame2 = new Mat())
                {
                    Console.WriteLine("Press 'c' to capture images. Press 'q' to quit.");

                    while (true)
                    {
                        capture1.Read(frame1);
                        capture2.Read(frame2);

                        // Frames are skipped until both cameras return one; keys are still
                        // polled, so 'q' ends the preview if a camera stops delivering.
                        if (frame1.Empty() || frame2.Empty())
                        {
                            if (Cv2.WaitKey(1) == 'q')
                                break;
                            continue;
                        }

                        Cv2.ImShow("USB Camera 1", frame1);
                        Cv2.ImShow("USB Camera 2", frame2);

                        // One key poll serves both commands, and WaitKey also lets OpenCV redraw
                        // the windows, so the previews refresh only while it is being called.
                        var key = Cv2.WaitKey(1);
                        if (key == 'c')
                        {
                            // Both files share one timestamp with second resolution, so each pair
                            // can be matched by name; two presses within the same second give the
                            // same names, and the later pair replaces the earlier one.
                            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            Cv2.ImWrite(Path.Combine(saveDir, $"usb_cam1_{timestamp}.jpg"), frame1);
                            Cv2.ImWrite(Path.Combine(saveDir, $"usb_cam2_{timestamp}.jpg"), frame2);
                            Console.WriteLine($"Images captured at {timestamp}");
                        }
                        else if (key == 'q')
                            break;
                    }

                    Cv2.DestroyAllWindows();
                }
            }
        }
    }
}
