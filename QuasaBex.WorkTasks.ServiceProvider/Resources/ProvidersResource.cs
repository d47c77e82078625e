/*
 * Holds provider records serialized under the "providers" key. The list exists from construction
 * and is filled in place, never replaced.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
	[System.Diagnostics.DebuggerNonUserCode]
	public class ProvidersResource : AppResourceBase
	{
		[JsonProperty(PropertyName = "providers")]
		public IList<ProviderData> Providers { get { return this.providerList; } }
		private readonly List<ProviderData> providerList = new List<ProviderData>();
	}
}
