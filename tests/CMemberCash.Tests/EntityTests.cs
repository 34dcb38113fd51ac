/*
 * Exercises the face-device library in two ways. The first test writes a 1000x800 PNG to the temp
 * folder, runs the built FaceDevice example on it under mono and checks its standard output and
 * exit code. The second calls FaceDevSDK.AddPerson in-process with three bytes that are no image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PelteVio;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The entity library's face device call, through its example on the device stand-in.</summary>
    public class EntityTests
    {
        [Fact]
        public void FaceDevice_Example_AddsPersonWithPhotoScaledTo500AsJpeg()
        {
            string photo = Path.Combine(Path.GetTempPath(), "cmc-face-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(1000, 800))
            {
                bitmap.Save(photo, ImageFormat.Png);
            }
            string example = Path.GetFullPath(Path.Combine(AppProcess.ServerData, "..", "..", "..", "examples", "FaceDevice", "bin", "Debug", "net48"));
            var psi = new ProcessStartInfo("mono", "FaceDevice.exe " + photo) { WorkingDirectory = example, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The photo is deleted before the asserts so a failing check does not leave it in
                // the temp folder.
                File.Delete(photo);
                // Scaling 1000x800 so the longer side becomes 500 keeps the ratio: 800 × 500/1000
                // = 400, hence "500x400".
                Assert.Contains("JPEG 500x400", output);
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void AddPerson_BytesThatAreNoImage_FailBeforeTheDevice()
        {
            // With a zero device handle, the call only passes if the image check throws before the
            // handle is used; ThrowsAny also accepts subclasses of ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => FaceDevSDK.AddPerson(IntPtr.Zero, new FaceDevSDK.DEV_PersonInfo(), new byte[] { 1, 2, 3 }));
        }
    }
}
