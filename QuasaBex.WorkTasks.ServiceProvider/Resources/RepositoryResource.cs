/*
 * Pairs a fill-in-place list of repository records, serialized as "repositories", with a free-form
 * settings string serialized as "settings".
 */
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
	[System.Diagnostics.DebuggerNonUserCode]
	public class RepositoryResource : AppResourceBase
	{
		[JsonProperty(PropertyName = "repositories")]
		public IList<RepositoryData> Repositories { get { return this.repositoryList; } }
		/// <summary>
		/// Readonly and created inline, so the list is never null.
		/// </summary>
		private readonly List<RepositoryData> repositoryList = new List<RepositoryData>();
		[JsonProperty(PropertyName = "settings")]
		public string Settings { get; set; }
	}
}
