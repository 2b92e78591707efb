/*
 * Gathers facts about the machine and its network, and keeps a UTC clock that does not rely only
 * on the local clock. Init starts a one-second timer. Its handler seeds utcTimeCache from the
 * network time service, then adds a second per tick and re-syncs about every 600 ticks;
 * GetUTCTimeCache reads that cache. GetGeoLocationFromIpAsync fills the shared Remote_IP and falls
 * back to GetLocalIp. Failures are logged through LogOutHelper or swallowed, so callers get
 * fallback values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;

namespace VelvoBex.Core.Utils
{
	public class EnvironmentUtils
	{
		private const string ntpServer = "pool.ntp.org";
		/// <summary>
		/// Fires every 1000 ms, and each tick counts as one second added to utcTimeCache.
		/// </summary>
		private static readonly Timer timer = new Timer(1000);
		/// <summary>
		/// The default value has Year 1, which the handler and GetUTCTimeCache treat as "not yet
		/// synced".
		/// </summary>
		private static DateTime utcTimeCache = new DateTime();
		private static Object _lock = new Object();

		/// <summary>
		/// Counts ticks since the last network sync; reaching 600 triggers the next one.
		/// </summary>
		private static int updateTimeInterval = 0;

		/// <summary>
		/// Set by GetGeoLocationFromIpAsync from the lookup's query field, or to the local IPv4
		/// address when that leaves it empty.
		/// </summary>
		public static string Remote_IP = "";

		public static void Init()
		{
			timer.Enabled = true;
			timer.Elapsed += Timer_Elapsed;
			timer.Start();
		}

		public static void UnInit()
		{
			if (timer != null)
			{
				timer.Stop();
				timer.Dispose();
			}
		}

		private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Disabled while the handler runs so that a slow network fetch does not overlap the
			// next tick; it is re-enabled at the end.
			timer.Enabled = false;
			if (utcTimeCache.Year == 1)
			{
				//First time network time
				utcTimeCache = GetUTCTimeFromNetwork();
			}
			else
			{
				//Every 10 minutes to sync from network time
				if (updateTimeInterval >= 600)
				{
					// After a resync the counter restarts at 0 and the increment below makes it 1,
					// so the next resync comes 599 ticks later.
					updateTimeInterval = 0;
					utcTimeCache = GetUTCTimeFromNetwork();
				}
				else
				{
					//Increased second
					utcTimeCache = utcTimeCache.AddSeconds(1);
				}
				updateTimeInterval++;
			}
			timer.Enabled = true;
		}

		/// <summary>
		/// Version 6.1 gives true and 6.2 gives false.
		/// </summary>
		public static bool BelowEight => (Environment.OSVersion.Version.Major <= 6 && Environment.OSVersion.Version.Minor < 2);
		/// <summary>
		/// True for both 6.2 and 6.3, because any minor number above 1 matches.
		/// </summary>
		public static bool EqualsEightOne => (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1);

		/// <summary>
		/// 获得本进程的全路径.
		/// </summary>
		/// <returns></returns>
		public static string GetEntryAssemblyExeFile()
		{
			// The Uri round trip turns the entry assembly's full location into a local file-system
			// path.
			return new Uri(Path.GetFullPath(Assembly.GetEntryAssembly().Location)).LocalPath;
		}

		public static List<string> GetCurrentProcessNameList()
		{
			List<string> processNameList = new List<string>();
			using (ManagementObjectSearcher moSearcher = new ManagementObjectSearcher($"SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
			{
				using (ManagementObjectCollection collection = moSearcher.Get())
				{
					// The join keeps only processes found both in the Process list and in the WMI
					// result, matched by ID; WMI's ProcessId is a boxed UInt32, so it is unboxed
					// before the int cast.
					foreach (var item in
						Process.GetProcesses().Join(collection.Cast<ManagementObject>(), p => p.Id, mo => (int)(UInt32)mo["ProcessId"], (p, mo) => new
						{
							Process = p,
							Path = (string)mo["ExecutablePath"],
							CommandLine = (string)mo["CommandLine"],
						}))
					{
						var processName = Path.GetFileName(item.Path);

						// Entries with no executable path give a null or empty name and are
						// skipped, and Contains drops duplicates, so two instances of one program
						// yield one name.
						if (!string.IsNullOrWhiteSpace(processName) && !processNameList.Contains(processName))
						{
							processNameList.Add(processName);
						}
					}
				}
			}
			processNameList.Sort();
			return processNameList;
		}

		public static GeoCoordinate GetGeoLocation()
		{
			var watcher = new GeoCoordinateWatcher();
			// Waits up to 5 seconds for a fix, then reads whatever position the watcher holds at
			// that point.
			watcher.TryStart(false, TimeSpan.FromMilliseconds(5000));
			var coord = watcher.Position.Location;
			watcher.Dispose();
			return coord;
		}

		public static string GetLocalIp()
		{
			IPAddress ipAddress = null;
			try
			{
				// First throws when the host has no IPv4 address, and the empty catch lets the
				// loopback fallback below apply.
				ipAddress = Dns.GetHostAddresses(Dns.GetHostName()).First(ip => ip.AddressFamily == AddressFamily.InterNetwork);
			}
			catch (Exception)
			{
			}
			if (ipAddress == null)
			{
				ipAddress = IPAddress.Parse("127.0.0.1");
			}
			return ipAddress.ToString();
		}

		public static string GetRemoteIP()
		{
			IPAddress ipAddress = null;

			try
			{
				// Like GetLocalIp, this resolves the local host name's first IPv4 address and
				// falls back to 127.0.0.1.
				ipAddress = Dns.GetHostAddresses(Dns.GetHostName()).First(ip => ip.AddressFamily == AddressFamily.InterNetwork);
			}
			catch (Exception)
			{
			}
			if (ipAddress == null)
			{
				ipAddress = IPAddress.Parse("127.0.0.1");
			}
			return ipAddress.ToString();
		}

		public static async Task<string> GetGeoLocationFromIpAsync()
		{
			string url = "https://extreme-ip-lookup.com/json/?key=YOUR_API_KEY";
			// Used only in log messages, so they carry the URL without its key parameter.
			string logUrl = "https://extreme-ip-lookup.com/json/";
			string loc = "";

			var httpClient = new HttpClient();
			try
			{
				httpClient.Timeout = TimeSpan.FromSeconds(30);
				var geoJson = JObject.Parse(await httpClient.GetStringAsync(url));
				// Missing coordinates are only logged, and the code still goes on to build loc.
				if (!geoJson.ContainsKey("lat") || !geoJson.ContainsKey("lon"))
				{
					LogOutHelper.ClientLog.Error($"GET ${logUrl} NO lat OR lon");
				}
				// Gives text such as "12.5, 45.25" from the lat and lon fields.
				loc = geoJson["lat"] + ", " + geoJson["lon"];
				Remote_IP = geoJson["query"].ToString();
				LogOutHelper.ClientLog.Info($"GET ${logUrl} is " + loc);
				return loc;
			}
			catch (Exception ex)
			{
				LogOutHelper.ClientLog.Error($"GET IP & Location fail from " + logUrl, ex);
				return loc;
			}
			finally
			{
				// Runs on both success and failure, so after any call Remote_IP holds either the
				// lookup result or GetLocalIp's address.
				Remote_IP = string.IsNullOrEmpty(Remote_IP) ? GetLocalIp() : Remote_IP;
				httpClient?.Dispose();
			}
		}

		/// <summary>
		/// 获取UTC标准时间
		/// </summary>
		/// <returns></returns>
		public static DateTime GetUTCTimeFromNetwork()
		{
			WebRequest request = null;
			WebResponse response = null;
			try
			{
				request = WebRequest.Create("https://time-api.example/v1/utc");
				response = request.GetResponse();
				string content = string.Empty;
				using (Stream stream = response.GetResponseStream())
				{
					using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8))
					{
						content = streamReader.ReadToEnd();
					}
				}

				// The first 10 digits after "0=" are taken as whole Unix seconds and the digits
				// after them are dropped; for example, "0=1700000000123" gives 1700000000.
				Regex regex = new Regex(@"0=(?<timestamp>\d{10})\d+");
				Match match = regex.Match(content);
				if (match.Success)
				{
					string timeStamp = match.Groups["timestamp"].Value;

					DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
					dt = dt.AddSeconds(long.Parse(timeStamp));
					LogOutHelper.ClientLog.Info("GET UTC TIME " + timeStamp);
					return dt;
				}
				else
				{
					// A body with no timestamp falls back to the local system clock, as do both
					// catch blocks below.
					return DateTime.UtcNow;
				}
			}
			catch (WebException ex)
			{
				LogOutHelper.ClientLog.Error("getnetworktime", ex);
				return DateTime.UtcNow;
			}
			catch (Exception ex)
			{
				return DateTime.UtcNow;
			}
			finally
			{
				// Closes the response and aborts the request whether or not parsing succeeded.
				if (response != null)
				{
					response.Close();
				}
				if (request != null)
				{
					request.Abort();
				}
			}

		}

		public static DateTime GetUTCTimeCache()
		{
			// Before the first tick has synced, callers get the local clock instead of the year-1
			// default.
			if (utcTimeCache.Year == 1)
			{
				return DateTime.UtcNow;
			}
			return utcTimeCache;
		}
	}
}
