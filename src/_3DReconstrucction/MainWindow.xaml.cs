/*
 * Sets up a working folder under the user's Documents, then runs the stereo workflow from button
 * handlers: live capture through CameraConnection, running a Python script from that folder, and
 * storing a chosen left/right image pair in its stereo subfolder. The constructor must build the
 * folder tree and copy the bundled data folder before any handler runs, because the script, the
 * setup batch file and the saved pair all live there. Upload state is held in the two path fields
 * and the previews, and both cancel and a successful save reset all of it together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using _3DReconstrucction.DualCameraNotebookApp;

namespace _3DReconstrucction
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; its own constructor creates its capture folder.
        /// </summary>
        private CameraConnection camera;

        // C:\Users\(user)\Documents\MyStereoApp
        private readonly string userAppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "MyStereoApp"
        );

        /// <summary>
        /// Set only in the constructor; these are the working folder for the script and the target
        /// folder for the uploaded pair.
        /// </summary>
        private readonly string dataDir;
        private readonly string stereoDir;
        private string leftImagePath;
        private string rightImagePath;

        public MainWindow()
        {
            InitializeComponent();

            camera = new CameraConnection();

            // Define directories
            dataDir = Path.Combine(userAppDir, "data");
            stereoDir = Path.Combine(dataDir, "stereo");

            // Creating the whole tree up front means stereoDir exists even when the build ships no
            // data folder, so the Directory.GetFiles calls in the save handler always have a
            // folder to search.
            Directory.CreateDirectory(userAppDir);
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(stereoDir);

            // Copy 'data' folder from build directory to Documents\MyStereoApp
            CopyFolderToDocuments("data");

            // Run setup script if present
            string runAppBat = Path.Combine(dataDir, "run_app.bat");
            // This check comes after the copy, so a run_app.bat shipped in the build's data folder
            // is found at its copied location. The batch runs hidden, and the constructor does not
            // wait for it to finish.
            if (File.Exists(runAppBat))
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/C \"{runAppBat}\"",
                        WorkingDirectory = dataDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to launch setup script:\n" + ex.Message);
                }
            }
        }

        private void CaptureImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This call blocks until 'q' closes the preview, so the success message appears
                // afterwards whether or not any pair was saved.
                camera.OpenUsbCamerasAndCapture();
                MessageBox.Show("Images captured successfully.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Capture failed:\n" + ex.Message);
            }
        }

        private void RunNotebook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string scriptPath = Path.Combine(dataDir, "main.py");
                string pythonPath = "python"; // Assumes Python is in PATH

                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = $"\"{scriptPath}\"",
                    WorkingDirectory = dataDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = false
                };

                // This handler runs on the UI thread, so the window stops responding until the
                // script exits and both streams are read.
                using (var proc = Process.Start(psi))
                {
                    // Both streams are drained to the end before WaitForExit; if one pipe fills
                    // while the script blocks writing, waiting first would hang. Stderr is read
                    // in the background while stdout is read, so neither pipe can fill.
                    var errorTask = proc.StandardError.ReadToEndAsync();
                    string output = proc.StandardOutput.ReadToEnd();
                    string error = errorTask.Result;
                    proc.WaitForExit();

                    // A zero exit code counts as success and the collected output is discarded;
                    // any other code shows stderr first, then stdout.
                    if (proc.ExitCode == 0)
                        MessageBox.Show("Python script executed successfully.");
                    else
                        MessageBox.Show($"Script error:\n{error}\n\nOutput:\n{output}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Script run failed:\n" + ex.Message);
            }
        }

        private void ShowUploadPanel_Click(object sender, RoutedEventArgs e)
        {
            UploadPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Resets the same state as a successful save, so the next time the panel opens it starts
        /// with no selection.
        /// </summary>
        private void CancelUpload_Click(object sender, RoutedEventArgs e)
        {
            UploadPanel.Visibility = Visibility.Collapsed;
            LeftPreview.Source = null;
            RightPreview.Source = null;
            leftImagePath = null;
            rightImagePath = null;
        }

        private void SelectLeftImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image files (*.jpg;*.png)|*.jpg;*.png"
            };

            if (dialog.ShowDialog() == true)
            {
                // The save step reads only this path; the preview is for display.
                leftImagePath = dialog.FileName;
                LeftPreview.Source = new BitmapImage(new Uri(leftImagePath));
            }
        }

        private void SelectRightImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image files (*.jpg;*.png)|*.jpg;*.png"
            };

            if (dialog.ShowDialog() == true)
            {
                rightImagePath = dialog.FileName;
                RightPreview.Source = new BitmapImage(new Uri(rightImagePath));
            }
        }

        private void SaveUploadedImages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The paths stay set when the panel is hidden and shown again, until cancel or a
                // successful save clears them.
                if (string.IsNullOrEmpty(leftImagePath) || string.IsNullOrEmpty(rightImagePath))
                {
                    MessageBox.Show("Please select both images before saving.");
                    return;
                }

                // Delete older left/right images if exist
                foreach (var file in Directory.GetFiles(stereoDir, "left.*"))
                    File.Delete(file);
                foreach (var file in Directory.GetFiles(stereoDir, "right.*"))
                    File.Delete(file);

                // Save new images as left.jpg and right.jpg
                // overwrite "left.jpg" and "right.jpg"
                var leftBitmap = new BitmapImage(new Uri(leftImagePath));
                var leftEncoder = new JpegBitmapEncoder();
                leftEncoder.Frames.Add(BitmapFrame.Create(leftBitmap));
                using (var fs = new FileStream(Path.Combine(stereoDir, "left.jpg"), FileMode.Create))
                {
                    leftEncoder.Save(fs);
                }

                var rightBitmap = new BitmapImage(new Uri(rightImagePath));
                var rightEncoder = new JpegBitmapEncoder();
                rightEncoder.Frames.Add(BitmapFrame.Create(rightBitmap));
                using (var fs = new FileStream(Path.Combine(stereoDir, "right.jpg"), FileMode.Create))
                {
                    rightEncoder.Save(fs);
                }

                MessageBox.Show("Images saved and old ones cleaned up.");
                // The reset happens only after both files are written; if an exception occurs, the
                // selection stays so the user can retry.
                UploadPanel.Visibility = Visibility.Collapsed;
                LeftPreview.Source = null;
                RightPreview.Source = null;
                leftImagePath = null;
                rightImagePath = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving images:\n" + ex.Message);
            }
        }

        private void CopyFolderToDocuments(string folderName)
        {
            try
            {
                // Source: <exe folder>\data
                string sourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderName);

                // Destination: userAppDir\data
                string targetDir = Path.Combine(userAppDir, folderName);

                // A missing source folder is not an error: nothing is copied and no message is
                // shown.
                if (!Directory.Exists(sourceDir)) return;

                foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
                {
                    // Removes the source prefix and its separator. For example, with sourceDir
                    // <exe>\data and file <exe>\data\stereo\a.jpg, this gives stereo\a.jpg, which
                    // is recreated under targetDir.
                    string relativePath = file.Substring(sourceDir.Length + 1);
                    string destPath = Path.Combine(targetDir, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    // Existing files are overwritten, so each start restores the bundled copies
                    // over any edits made in Documents; files that exist only in the target are
                    // left in place.
                    File.Copy(file, destPath, true);
                }

                Console.WriteLine($"Copied {folderName} to {targetDir}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to copy folder '{folderName}':\n{ex.Message}");
            }
        }
    }
}
