/*
 * Wraps a sequence of work item records that is serialized under the "workItems" key. It starts as
 * an empty list, so an unset resource serializes as an empty array, and any sequence may be
 * assigned.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
	/// <summary>
	/// Resource class hosting work items response
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	public class WorkItemsResource : AppResourceBase
	{
		[JsonProperty(PropertyName = "workItems")]
		public IEnumerable<WorkItemData> WorkItemDataList
		{
			get
			{
				return this.workItemDataList;
			}
			set
			{
				this.workItemDataList = value;
			}
		}
		private IEnumerable<WorkItemData> workItemDataList = new List<WorkItemData>();
	}
}
