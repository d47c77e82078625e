/*
 * Wraps a sequence of queue records that is serialized under the "queueItems" key. It starts as an
 * empty list, so an untouched resource yields an empty array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
	/// <summary>
	/// Resource class hosting queue response
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	public class QueueResource : AppResourceBase
	{
		[JsonProperty(PropertyName = "queueItems")]
		public IEnumerable<QueueData> QueueDataList
		{
			get
			{
				return this.queueDataList;
			}
			// Any sequence may be assigned here, including a lazily evaluated one.
			set
			{
				this.queueDataList = value;
			}
		}
		private IEnumerable<QueueData> queueDataList = new List<QueueData>();
	}
}
