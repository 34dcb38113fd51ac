// Example: adds one person with a face photo to the face device through FaceDevSDK.AddPerson.
// Run: MONO_IOMAP=all mono FaceDevice.exe <photo> [device address, default 127.0.0.1]
using System;
using System.IO;
using System.Runtime.InteropServices;
using PelteVio;

namespace FaceDevice
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: FaceDevice.exe <photo> [device address]");
                // Exit code 2 marks a usage error; 1 below marks a failed open or add, and 0 a
                // person added.
                return 2;
            }
            string ip = args.Length > 1 ? args[1] : "127.0.0.1";
            IntPtr hDev = IntPtr.Zero;
            // DEV_Open fills hDev with the device handle that AddPerson and DEV_Close take; the
            // user name and password are fixed.
            int ret = FaceDevSDK.DEV_Open(ip, "admin", "admin", ref hDev);
            Console.WriteLine("DEV_Open " + ip + ": " + ret + " " + Message(ret));
            if (ret != FaceDevSDK.DEVERR_SUCCESS)
            {
                return 1;
            }
            var person = new FaceDevSDK.DEV_PersonInfo { personId = "1001", name = "Zhang San", groupId = "1", validityStart = "20240101", validityEnd = "20301231" };
            // The photo file is read whole and passed as bytes along with the person record.
            ret = FaceDevSDK.AddPerson(hDev, person, File.ReadAllBytes(args[0]));
            Console.WriteLine("AddPerson: " + ret + " " + Message(ret));
            FaceDevSDK.DEV_Close(hDev);
            return ret == FaceDevSDK.DEVERR_SUCCESS ? 0 : 1;
        }

        private static string Message(int code)
        {
            // DEV_GetErrorMessage gives a pointer to native text, which is read here as an ANSI
            // string.
            return Marshal.PtrToStringAnsi(FaceDevSDK.DEV_GetErrorMessage(code));
        }
    }
}
