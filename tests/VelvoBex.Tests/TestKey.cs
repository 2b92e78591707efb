/*
 * Provides the device key the program reads, via an environment variable naming a file, plus
 * temporary folders for tests. Parallel test runs are switched off for the whole assembly because
 * this variable and the program's static services are shared by every test.
 */
using System;
using System.IO;
using VelvoBex.Core.Encryption;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvoBex.Tests
{
    /// <summary>
    /// Plugs the key stand-in in (its file, named by EVVOLIN_DEVICE) and pulls it out again.
    /// </summary>
    public sealed class TestKey : IDisposable
    {
        public const string Name = "EvvoLinKey0";
        public const string Serial = "9012345678901";

        public string FilePath { get; }

        public TestKey(string serial = Serial, int register = 11, int mode = 2, int login = 1)
        {
            FilePath = Path.Combine(TempDir.Create(), "device.key");
            // The file holds one key=value pair per line, and the constructor arguments fill the
            // serial, register, mode and login fields.
            File.WriteAllText(FilePath, $"name={Name}\nserial={serial}\nregister={register}\nmode={mode}\nlogin={login}\nsecret=s3cret\nlocked=0\n");
            Environment.SetEnvironmentVariable("EVVOLIN_DEVICE", FilePath);
            // Waits on GetDevNumAsync so DongleService queries the device after the variable
            // changes and before the test continues. Unplug does the same after clearing it.
            DongleService.Current.GetDevNumAsync().Wait();
        }

        public string Read() => File.ReadAllText(FilePath);

        public static void Unplug()
        {
            Environment.SetEnvironmentVariable("EVVOLIN_DEVICE", null);
            DongleService.Current.GetDevNumAsync().Wait();
        }

        public void Dispose() => Unplug();
    }

    public static class TempDir
    {
        public static string Create()
        {
            // A dash-free GUID names each folder, so every call gives a new, empty folder under
            // velvobex-tests.
            var dir = Path.Combine(Path.GetTempPath(), "velvobex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
