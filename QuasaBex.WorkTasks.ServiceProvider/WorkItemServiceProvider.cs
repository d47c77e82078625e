using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Extensions;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using QuasaBex.WorkTasks.ServiceProvider.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.ServiceProvider
{
	/// <summary>
	/// <see cref="IWorkItemServiceProvider" /> implementation.
	/// </summary>
	public class WorkItemServiceProvider : IWorkItemServiceProvider, IDisposable
	{
		/// <summary>
		/// The cryptography provider is handed to CreateWebApiHeaders on every request. The
		/// persistence provider supplies the sync-all flag, the sync count and the timeout.
		/// </summary>
		private ICryptographyProvider cryptographyProvider;
		private IPersistenceProvider persistenceProvider;

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkItemServiceProvider"/> class.
		/// </summary>
		/// <param name="cryptographyProvider">The cryptographic provider to be used by this instance.</param>
		/// <param name="persistenceProvider">The persistence provider to be used by this instance.</param>
		public WorkItemServiceProvider(ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
		{
			if (cryptographyProvider == null)
			{
				throw new ArgumentNullException(nameof(cryptographyProvider), "ICryptoProvider cannot be null.");
			}

			// The cryptography provider is stored before the second check. If that check throws,
			// the partly built instance is never returned.
			this.cryptographyProvider = cryptographyProvider;

			if (persistenceProvider == null)
			{
				throw new ArgumentNullException(nameof(persistenceProvider), "IPersistenceProvider cannot be null.");
			}

			this.persistenceProvider = persistenceProvider;
		}

		/// <summary>
		/// Gets all the user work items from the WorkTasks server.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>A <see cref="WorkItemsResultData" /> with all the available work items for the user.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<WorkItemsResultData> GetWorkItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken)
		{
			if (configuration == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/{count}/workitems", configuration);
				var syncAll = this.persistenceProvider.GetValue("WorkTasks_SyncAllWorkItems");

				// The sync-all setting must parse as a boolean true ("true" in any letter case),
				// and then "-1" is sent as the count. Otherwise WorkItemsToSync is used whenever
				// it parses as an integer, with zero and negative values passed through as they
				// are, and 50 is the fallback. For example, a setting of "20" with sync-all off
				// gives ".../api/mobile/20/workitems".
				if (!string.IsNullOrEmpty(syncAll) && bool.TryParse(syncAll, out bool syncAllBool) && syncAllBool)
				{
					url = url.Replace("{count}", "-1");
				}
				else
				{
					var count = this.persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");

					if (!string.IsNullOrEmpty(count) && int.TryParse(count, out int countInt))
					{
						url = url.Replace("{count}", countInt.ToString());
					}
					else
					{
						url = url.Replace("{count}", "50");
					}
				}

				// Settings are read on every call, so a changed timeout or count applies to the
				// next request. 60 is the default handed to ToIntOrDefault.
				HttpResponseMessage response = await WebApiCommunication.ExecuteGet(new Uri(url), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					// An empty body on a success status cannot be deserialized. It is treated as a
					// communication error, and the response is passed along with the exception.
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var workItemListResult = JsonConvert.DeserializeObject<WorkItemsResource>(body);
					// The server reports its own status inside a successful HTTP response, so a
					// 2xx status alone is not success. A non-OK code is raised as that code.
					if (workItemListResult.StatusCode != (int)ErrorCodeEnum.OK)
					{
						throw new WorkTasksException(workItemListResult.StatusCode);
					}

					// The list is copied into a new List. If the body has no list, the List
					// constructor throws ArgumentNullException, which the general catch turns into
					// CommunicationError.
					return new WorkItemsResultData
					{
						WorkItemDataList = new List<WorkItemData>(workItemListResult.WorkItemDataList),
						ProductVersion = workItemListResult.ProductVersion
					};
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					// A 401 body is read as a bare integer error code. If it is empty or not an
					// integer, nothing is thrown here and control falls through to the
					// CommunicationError below.
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}

				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
			}
			catch (WorkTasksException)
			{
				// Exceptions raised inside the try block already carry their error code.
				// Rethrowing them here keeps the general catch from replacing that code with
				// CommunicationError.
				throw;
			}
			catch (TaskCanceledException)
			{
				// Cancellation reaches the caller unchanged rather than being reported as a
				// communication error.
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure, such as a network error or a body that is not valid JSON for
				// the resource, becomes CommunicationError with only its message. The original
				// exception is not kept.
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Updates a user work item's flag status.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="workItem">The <see cref="WorkItemData" /> with the user work item to be updated.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns><c>True</c>, if the operation was successful, <c>false</c> otherwise.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<bool> UpdateWorkItemFlag(ConfigurationData configuration, WorkItemData workItem, CancellationToken cancellationToken)
		{
			if (configuration == null || workItem == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				// The value segment is the negation of the current IsFlagged. The caller passes
				// the item as it is now, and the server is asked for the opposite state;
				// bool.ToString sends "True" or "False". The workflow name and id are escaped so
				// characters such as '/' cannot split the route.
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/workitems/{workflow}/{id}/{value}/updateworkitemflag", configuration).Replace("{workflow}", Uri.EscapeDataString(workItem.WorkflowName)).Replace("{id}", Uri.EscapeDataString(workItem.Id.ToString())).Replace("{value}", (!workItem.IsFlagged).ToString());

				HttpResponseMessage response = await WebApiCommunication.ExecutePatch(new Uri(url), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var resultData = JsonConvert.DeserializeObject<BoolResource>(body);
					if (resultData.StatusCode != (int)ErrorCodeEnum.OK)
					{
						throw new WorkTasksException(resultData.StatusCode);
					}

					return resultData.Result;
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}

				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Act upon a user work item.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="workItemSubmissionData">The <see cref="WorkItemSubmissionData" /> with the user work item to be acted on.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>If the operation was successful, an empty string. Otherwise, the error description returned by the server.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<string> ActOnWorkItem(ConfigurationData configuration, WorkItemSubmissionData workItemSubmissionData, CancellationToken cancellationToken)
		{
			if (configuration == null || workItemSubmissionData == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/workitems", configuration);

				HttpResponseMessage response = await WebApiCommunication.ExecutePost(new Uri(url), workItemSubmissionData, headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var resultData = JsonConvert.DeserializeObject<AppErrorResource>(body);

					// Here a non-OK status with a description is not an exception: the description
					// is returned for the caller to show. Only a non-OK status without a
					// description is thrown as its code.
					switch (resultData.StatusCode)
					{
						case (int)ErrorCodeEnum.OK:
							break;

						default:
							var errorDescription = resultData.ErrorDescription;
							if (!string.IsNullOrEmpty(errorDescription))
							{
								return errorDescription;
							}
							else
							{
								throw new WorkTasksException(resultData.StatusCode);
							}
					}
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}

					throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}
				else
				{
					throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
				}

				return string.Empty;
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Gets all the user work items from the WorkTasks server that match a search.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="searchText">The text with which to search work items.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>A <see cref="IEnumerable{WorkItemData}" /> instance with all the user work items that match the search.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<IEnumerable<WorkItemData>> SearchWorkItemsAsync(ConfigurationData configuration, string searchText, CancellationToken cancellationToken)
		{
			if (configuration == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				// A null search text becomes an empty path segment, giving
				// ".../workitems//searchworkitems". Escaping turns "a/b" into "a%2Fb", so the text
				// stays one segment.
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/workitems/{searchtext}/searchworkitems", configuration).Replace("{searchtext}", Uri.EscapeDataString(searchText ?? string.Empty));

				HttpResponseMessage response = await WebApiCommunication.ExecuteGet(new Uri(url), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var workItemListResult = JsonConvert.DeserializeObject<WorkItemsResource>(body);
					if (workItemListResult.StatusCode != (int)ErrorCodeEnum.OK)
					{
						throw new WorkTasksException(workItemListResult.StatusCode);
					}

					return new List<WorkItemData>(workItemListResult.WorkItemDataList);
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}

				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Gets all the user work items from the WorkTasks server that were received prior to or in the supplied date.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="dateTime">The <see cref="DateTime" /> that is the base for fetching prior or in the supplied date from the server.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>A <see cref="IEnumerable{WorkItemData}" /> instance with all the user work items that were received prior to or in the supplied date.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<IEnumerable<WorkItemData>> GetOlderWorkItemsAsync(ConfigurationData configuration, DateTime dateTime, CancellationToken cancellationToken)
		{
			if (configuration == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var count = 50;
				// Unlike the full sync, this request ignores WorkTasks_SyncAllWorkItems. The page
				// size is WorkItemsToSync when it parses as an integer, otherwise 50.
				var countString = this.persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");

				if (!string.IsNullOrEmpty(countString) && int.TryParse(countString, out int intCount))
				{
					count = intCount;
				}

				// The date uses the invariant culture's general pattern (month/day/year with
				// 24-hour time), so the text does not depend on the device culture. No time zone
				// or Kind is included.
				var queryString = WebApiCommunication.BuildQueryString
					(
						new Dictionary<string, object>()
						{
							{ "date", dateTime.ToString(CultureInfo.InvariantCulture) },
							{ "count", count }
						}
					);

				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/workitems/filter", configuration) + queryString;

				HttpResponseMessage response = await WebApiCommunication.ExecuteGet(new Uri(url), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var workItemListResult = JsonConvert.DeserializeObject<WorkItemsResource>(body);
					if (workItemListResult.StatusCode != (int)ErrorCodeEnum.OK)
					{
						throw new WorkTasksException(workItemListResult.StatusCode);
					}

					return new List<WorkItemData>(workItemListResult.WorkItemDataList);
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}

				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Gets all the attachments of the current set of work items from the WorkTasks server.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>A <see cref="WorkItemAttachmentResultData" /> with all the available attachments linked to work items for the user.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<WorkItemAttachmentResultData> GetAttachmentsForWorkItemsAsync(ConfigurationData configuration, CancellationToken cancellationToken)
		{
			if (configuration == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				// The interpolated string with doubled braces produces single literal braces. The
				// result is the same template as in GetWorkItemsAsync, and {count} is still
				// present for the Replace below.
				var url = WebApiCommunication.BuildUrl($"/{{entityname}}/api/mobile/{{count}}/attachment/workitems", configuration);
				var syncAll = this.persistenceProvider.GetValue("WorkTasks_SyncAllWorkItems");

				// Same count rules as GetWorkItemsAsync, so the attachment request carries the
				// same count as the work item request.
				if (!string.IsNullOrEmpty(syncAll) && bool.TryParse(syncAll, out bool syncAllBool) && syncAllBool)
				{
					url = url.Replace("{count}", "-1");
				}
				else
				{
					var count = this.persistenceProvider.GetValue("WorkTasks_WorkItemsToSync");

					if (!string.IsNullOrEmpty(count) && int.TryParse(count, out int countInt))
					{
						url = url.Replace("{count}", countInt.ToString());
					}
					else
					{
						url = url.Replace("{count}", "50");
					}
				}

				HttpResponseMessage response = await WebApiCommunication.ExecuteGet(new Uri(url), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var workItemAttachmentListResult = JsonConvert.DeserializeObject<WorkItemAttachmentResultData>(body);
					if (workItemAttachmentListResult.StatusCode != (int)ErrorCodeEnum.OK)
					{
						throw new WorkTasksException(workItemAttachmentListResult.StatusCode);
					}

					// Only the list and product version are carried into the returned object; the
					// status code is not copied.
					return new WorkItemAttachmentResultData
					{
						WorkItemAttachmentDataList = new List<FormAttachmentData>(workItemAttachmentListResult.WorkItemAttachmentDataList),
						ProductVersion = workItemAttachmentListResult.ProductVersion
					};
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var bodyResponse = await WebApiCommunication.GetResponseBody(response);
					if (!string.IsNullOrEmpty(bodyResponse) && int.TryParse(bodyResponse, out int code))
					{
						throw new WorkTasksException(code);
					}
				}
				else if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					throw new WorkTasksException(ErrorCodeEnum.AccessDenied);
				}
				else if (response.StatusCode == HttpStatusCode.NotFound)
				{
					// A 404 returns null instead of throwing. Only this method maps 404 that way,
					// so its callers must check for null.
					return null;
				}

				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

		/// <summary>
		/// Gets the attachment of a work item from the WorkTasks server.
		/// </summary>
		/// <param name="configuration">The <see cref="ConfigurationData" /> to connect to the server.</param>
		/// <param name="formAttachmentData">The <see cref="FormAttachmentData" /> with information needed to fetch the attachment from the WorkTasks server.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> that can be used to cancel the operation from outside, passing
		/// it to consuming tasks.</param>
		/// <returns>A <see cref="WorkItemAttachmentResultData" /> with the attachment linked to a work item for the user.</returns>
		/// <exception cref="WorkTasksException">The operation could not be completed for any known reason.
		/// Refer to the error code of the exception thrown to understand the specific problem that caused the exception.</exception>
		public async Task<WorkItemAttachmentResultData> GetAttachmentData(ConfigurationData configuration, FormAttachmentData formAttachmentData, CancellationToken cancellationToken)
		{
			if (configuration == null)
			{
				throw new WorkTasksException(ErrorCodeEnum.InvalidParameter);
			}

			try
			{
				var headers = WebApiCommunication.CreateWebApiHeaders(this.cryptographyProvider, configuration);
				var url = WebApiCommunication.BuildUrl("/{entityname}/api/mobile/workitems/attachment", configuration);

				HttpResponseMessage response = await WebApiCommunication.ExecutePost(new Uri(url), new FormAttachmentRequestData(formAttachmentData), headers, cancellationToken, this.persistenceProvider.GetValue("WorkTasks_Timeout").ToIntOrDefault(60));

				if (response.IsSuccessStatusCode)
				{
					var body = await WebApiCommunication.GetResponseBody(response);
					if (string.IsNullOrEmpty(body))
					{
						throw new WorkTasksException(ErrorCodeEnum.CommunicationError, response);
					}

					var workItemAttachmentResult = JsonConvert.DeserializeObject<WorkItemAttachmentResultData>(body);
					// Unlike the other methods, a non-OK server status here gives null rather than
					// an exception.
					if (workItemAttachmentResult.StatusCode != (int)ErrorCodeEnum.OK)
					{
						return null;
					}

					return new WorkItemAttachmentResultData
					{
						WorkItemAttachmentData = workItemAttachmentResult.WorkItemAttachmentData,
						ProductVersion = workItemAttachmentResult.ProductVersion
					};
				}

				// Any non-success HTTP status, including 401 and 403, also gives null here.
				return null;
			}
			catch (WorkTasksException)
			{
				throw;
			}
			catch (TaskCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new WorkTasksException(ErrorCodeEnum.CommunicationError, ex.Message);
			}
		}

        #region dispose pattern

        /// <summary>
        /// Disposes all resources currently used by this <see cref="WorkItemServiceProvider" /> object.
        /// </summary>
        public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes all resources currently used by this <see cref="WorkItemServiceProvider" /> object.
		/// </summary>
		/// <param name="disposing">Indicates whether the <see cref="Dispose()" /> method was called or not.</param>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only the reference to the cryptography provider is dropped; neither provider is
				// disposed, and the persistence provider is kept. Calls made after Dispose pass a
				// null provider to CreateWebApiHeaders.
				this.cryptographyProvider = null;
			}
		}

		#endregion
	}
}
