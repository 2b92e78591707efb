/*
 * Holds the core setting and the delegate given at construction. The setting is readable through
 * CoreSetting, while the delegate stays private.
 */
using System.Net.Http;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Volume;
using Newtonsoft.Json.Linq;

namespace VelvoBex.Core
{
	public class EvvoLinCore
	{
		private readonly CoreSetting _coreSetting;
		private readonly IEvvoLinCoreDelegate coreDelegate;

		public CoreSetting CoreSetting => _coreSetting;

		public EvvoLinCore(CoreSetting setting, IEvvoLinCoreDelegate coreDelegate)
		{
			_coreSetting = setting;
			this.coreDelegate = coreDelegate;
		}
	}
}
