// Stand-in for AutoUpdater.NET (AutoUpdaterDotNET), which no registry here serves: only the
// members the program calls. Start downloads the update XML (<item><version/><url/></item>),
// compares the version with the running program's and, when newer, fetches and starts the
// installer and raises ApplicationExitEvent, on the SynchronizationContext of Start's caller
// where there is one. Failing to reach the address is logged, no more.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public delegate void ApplicationExitEventHandler();

    public static class AutoUpdater
    {
        private static readonly HttpClient client = new HttpClient();

        public static string AppTitle;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        public static void Start(string appCast)
        {
            var context = SynchronizationContext.Current;
            Task.Run(() => CheckAsync(appCast, Assembly.GetEntryAssembly()?.GetName().Version, context));
        }

        private static async Task CheckAsync(string appCast, Version installed, SynchronizationContext context)
        {
            try
            {
                var item = XDocument.Parse(await client.GetStringAsync(appCast)).Root;
                var version = new Version((string)item.Element("version"));
                if (installed == null || version <= installed)
                {
                    return;
                }
                var url = new Uri((string)item.Element("url"));
                var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
                File.WriteAllBytes(installer, await client.GetByteArrayAsync(url));
                Process.Start(installer);
                if (context == null) ApplicationExitEvent?.Invoke();
                else context.Post(o => ApplicationExitEvent?.Invoke(), null);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("{0}: update check at {1} failed: {2}", AppTitle, appCast, e.Message);
            }
        }
    }
}
