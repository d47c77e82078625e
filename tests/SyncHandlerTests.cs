/*
 * Runs the sync handlers against the class-wide ServerFixture and a real database file, then
 * checks what each handler left in the database, the cache and the server's log. Each test builds
 * a new SecurityTestEnvironment over the fixture and disposes it afterwards. LogOnAsync must run
 * first: it creates or upgrades the database and logs on, and the handlers are then built from the
 * environment with that logged-on service. Data moves from the server through the work item and
 * fill form handlers into DAO rows and the cache, and the outbox handler sends stored submissions
 * back. A restart is modelled by clearing the cache and refilling it from the database alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Dal.Dao;
using QuasaBex.WorkTasks.Framework.Configuration;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.SyncHandler;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The work item and fill form sync handlers against the stand-in server (alice/alice123), the
    /// queue sync handler against a queue service of its own, with a real database file in a temp
    /// folder.
    /// </summary>
    public sealed class SyncHandlerTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// A shorthand, so that calls which take a token read as SyncX(None).
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// These ids must match records the server fixture serves, because the assertions compare
        /// against them directly.
        /// </summary>
        private static readonly Guid PurchaseOrder = new Guid("10000000-0000-4000-8000-000000000001");
        private static readonly Guid Announcement = new Guid("10000000-0000-4000-8000-000000000003");
        private static readonly Guid BobsTravelRequest = new Guid("10000000-0000-4000-8000-000000000004");
        private static readonly Guid ExpenseClaimForm = new Guid("f0000000-0000-4000-8000-000000000001");
        private static readonly Guid LeaveRequestForm = new Guid("f0000000-0000-4000-8000-000000000002");

        /// <summary>
        /// Built per test over the shared server and released in Dispose, so database and cache
        /// state never carry between tests.
        /// </summary>
        private readonly SecurityTestEnvironment environment;

        public SyncHandlerTests(ServerFixture server)
        {
            this.environment = new SecurityTestEnvironment(server);
        }

        public void Dispose()
        {
            this.environment.Dispose();
        }

        [Fact]
        public async Task AFullSyncFillsTheDatabaseAndTheCacheWhichARestartReadsBack()
        {
            var service = await this.LogOnAsync();
            var workItems = this.environment.NewWorkItemSyncHandler(service);
            var forms = this.environment.NewFillFormSyncHandler(service);

            // SyncHandlerViewModel casts the result to a list.
            var synced = await workItems.SyncWorkItems(None) as List<WorkItemData>;
            Assert.Contains(synced, workItem => workItem.Id == PurchaseOrder);
            // Only work items with InvokeFormMetadata contribute. Exactly one form must come out
            // of them, the expense claim form.
            var invokeForms = synced.Where(workItem => workItem.InvokeFormMetadata != null).Select(workItem => workItem.InvokeFormMetadata).ToList();
            Assert.Equal(ExpenseClaimForm, invokeForms.Single().Id);

            int delta = 0, steps = 0;
            var messages = new List<string>();
            // The callbacks receive a total count, a tick per step and a message key. The locals
            // record what the handler reported so the lines below can compare them.
            await forms.SyncFillForms(invokeForms, count => delta = count, () => steps++, messages.Add, None);
            // Two forms, one lookup and one grid, each reported once.
            Assert.Equal(4, delta);
            Assert.Equal(delta, steps);
            // The handler reports the message keys in this order: forms, then lookups, then custom
            // files.
            Assert.Equal(new[] { "ModalDialog_Title_SyncingFormsMessage", "ModalDialog_Title_SyncingLookupMessage", "ModalDialog_Title_SyncingCustomFiles" }, messages);
            // A fill form sync also sets the active session's landing instance form and its label.
            Assert.Equal(LeaveRequestForm, service.ActiveSession.LandingInstanceForm.Id);
            Assert.Equal("Forms", service.ActiveSession.FillFormLabel);

            // The queue step: a queue that comes without a work item list is stored and adds no rows.
            var queues = new QueueSyncHandler(this.environment.Daos, service, new QueueWithoutItemList(), this.environment.Cache, this.environment.Log);
            Assert.Single(await queues.SyncQueueItems(None));
            // The queue is stored as one QueueData row, and its null item list adds no
            // QueueWorkItemData rows.
            Assert.Single(await this.environment.Daos.CreateDao<QueueData>().GetAllAsync(None));
            Assert.Empty(await this.environment.Daos.CreateDao<QueueWorkItemData>().GetAllAsync(None));

            // After a restart the cache is filled from the (encrypted) rows of the database.
            this.environment.Cache.Clear();
            this.environment.NewSecurityService().InitializeApplicationCache();
            var cache = this.environment.Cache;
            // Both sides are sorted, so the check compares only the set of ids and not the order
            // in which they were cached.
            Assert.Equal(synced.Select(workItem => workItem.Id).OrderBy(id => id), cache.Get<string, IEnumerable<WorkItemData>>(CacheKeys.WorkItems).Select(workItem => workItem.Id).OrderBy(id => id));
            Assert.Contains("expense-claim", cache.Get<string, IEnumerable<FillFormData>>(CacheKeys.FillForms).Single(form => form.Id == ExpenseClaimForm).ViewAndViewModel);
            Assert.Contains("Germany", cache.Get<string, IEnumerable<FormLookupData>>(CacheKeys.FormLookupData).Single().Data);
            Assert.Contains("CC-200", cache.Get<string, IEnumerable<FormGridData>>(CacheKeys.FormGridData).Single().Data);
            Assert.Contains(cache.Get<string, IEnumerable<FormsCustomFileData>>(CacheKeys.FormsCustomFiles), file => file.Name == "app.styles.css");
            // The two form links must come back from the database after the restart.
            Assert.Equal(2, cache.Get<string, IEnumerable<FormLinkData>>(CacheKeys.FormLinks).Count());
            Assert.Equal("en-US", cache.Get<string, FormPageDefaultsData>(CacheKeys.FormPageDefaults).Culture);
            // Nothing was queued for sending, so the cached outbox count is the string "0".
            Assert.Equal("0", cache.Get<string, string>(CacheKeys.OutboxCount));
        }

        [Fact]
        public async Task ALookupOrGridWhoseHashTheServerStillHasIsKeptAsStored()
        {
            var service = await this.LogOnAsync();
            var forms = this.environment.NewFillFormSyncHandler(service);
            // Called with null for the form list and for every callback. The first run stores the
            // single lookup row and the single grid row.
            await forms.SyncFillForms(null, null, null, null, None);
            var lookup = (await this.environment.Daos.CreateDao<FormLookupData>().GetAllAsync(None)).Single();
            var grid = (await this.environment.Daos.CreateDao<FormGridData>().GetAllAsync(None)).Single();

            // A second full sync and an UpdateFormGridData for "CostCentres" that returns true
            // must both leave the same row ids, so data that is still current is not replaced.
            await forms.SyncFillForms(null, null, null, null, None);
            Assert.True(await forms.UpdateFormGridData("CostCentres", None));

            Assert.Equal(lookup.Id, (await this.environment.Daos.CreateDao<FormLookupData>().GetAllAsync(None)).Single().Id);
            Assert.Equal(grid.Id, (await this.environment.Daos.CreateDao<FormGridData>().GetAllAsync(None)).Single().Id);
            // The cached lookup data must match the stored row's data after the second sync.
            Assert.Equal(lookup.Data, this.environment.Cache.Get<string, IEnumerable<FormLookupData>>(CacheKeys.FormLookupData).Single().Data);
        }

        [Fact]
        public async Task TheOutboxIsSentOnReconnectAndARefusedItemStaysInConflict()
        {
            var service = await this.LogOnAsync();
            var workItems = this.environment.NewWorkItemSyncHandler(service);
            var forms = this.environment.NewFillFormSyncHandler(service);

            // Acted on while offline.
            this.environment.Persistence.SetValue("WorkTasks_IsConnectedToServer", "False");
            await workItems.InsertWorkItemSubmissionData(new WorkItemSubmissionData { WorkItemId = Announcement, WorkflowName = "Announcements", ButtonClicked = "Dismiss", Comments = "Read", UpdatedDateTime = DateTime.UtcNow });
            await workItems.InsertWorkItemSubmissionData(new WorkItemSubmissionData { WorkItemId = BobsTravelRequest, WorkflowName = "TravelRequest", ButtonClicked = "Approved", UpdatedDateTime = DateTime.UtcNow });
            await forms.InsertFormSubmissionData(new FormSubmissionData { FormId = LeaveRequestForm, Title = "Leave request", Version = "1", InstanceXml = "<Leave><Days>2</Days></Leave>", IsSubmitted = SubmissionStatus.NotSubmitted, UpdatedDateTime = DateTime.UtcNow });
            // The server answers a started workflow with a text, which is no refusal.
            await this.environment.Daos.CreateDao<FormInvokeWorkflowData>().InsertAsync(new FormInvokeWorkflowData { FormId = ExpenseClaimForm, FormName = "Expense claim", UpdatedDateTime = DateTime.UtcNow }, None);
            // Rebuilding the cache counts the queued rows. Two work item submissions, one form
            // submission and one invoked workflow give "4".
            service.InitializeApplicationCache();
            Assert.Equal("4", this.environment.Cache.Get<string, string>(CacheKeys.OutboxCount));

            // Back online: the connectivity check finds the server and the outbox is sent.
            Assert.True(await service.IsConnectedToServer());
            // The outbox handler is given the service and both handlers, and sends everything
            // queued above.
            await new OutboxSyncHandler(service, forms, workItems).SyncOutboxItems();

            Assert.False(service.IsSubmissionInProgress);
            // Three of the four rows are sent. The second work item submission stays, marked
            // ItemInConflict, which leaves a count of "1".
            Assert.Equal("1", this.environment.Cache.Get<string, string>(CacheKeys.OutboxCount));
            var left = (await this.environment.Daos.CreateDao<WorkItemSubmissionData>().GetAllAsync(None)).Single();
            Assert.Equal(BobsTravelRequest, left.WorkItemId);
            Assert.True(left.ItemInConflict);
            // The invoked workflow row is removed once sent, because the server's text answer is
            // not a refusal.
            Assert.Empty(await this.environment.Daos.CreateDao<FormInvokeWorkflowData>().GetAllAsync(None));
            // The sent form submission is kept with status Submitted rather than deleted, and its
            // XML is unchanged.
            var sent = await ((FormSubmissionDao)this.environment.Daos.CreateDao<FormSubmissionData>()).GetAllAsyncWithSubmissionStatus(SubmissionStatus.Submitted, None);
            Assert.Equal("<Leave><Days>2</Days></Leave>", sent.Single().InstanceXml);

            // The server's own log must hold the announcement id and the form XML, which shows
            // that both reached it.
            var serverLog = await this.environment.Server.LogAsync();
            Assert.Contains(Announcement.ToString(), serverLog);
            Assert.Contains("<Leave><Days>2</Days></Leave>", serverLog);
        }

        [Fact]
        public async Task InboxAttachmentsAreKeptOfflineOnlyWhenTurnedOn()
        {
            var service = await this.LogOnAsync();
            var workItems = this.environment.NewWorkItemSyncHandler(service);
            var attachments = (FormAttachmentDao)this.environment.Daos.CreateDao<FormAttachmentData>();

            // OfflineAttachmentSupport has not been set to true yet, so this sync must store no
            // inbox attachments.
            await workItems.SyncAttachmentsForWorkItems(null, null, None);
            Assert.Empty(await attachments.GetAllAsyncForInbox(None));

            service.OfflineAttachmentSupport = true;
            int delta = 0, steps = 0;
            // After the flag is set, one attachment is reported: a total of 1 and one step.
            await workItems.SyncAttachmentsForWorkItems(count => delta = count, () => steps++, None);

            var stored = (await attachments.GetAllAsyncForInbox(None)).Single();
            Assert.Equal("quote-Q-2024-118.txt", stored.FileName);
            // The stored file data is text, and only its first characters are compared.
            Assert.StartsWith("UXVvdGUg", stored.FileData);
            Assert.Equal(1, delta);
            Assert.Equal(1, steps);
            // Inbox attachments must not show up in the outbox query.
            Assert.Empty(await attachments.GetAllAsyncForOutbox(None));
        }

        /// <summary>
        /// Every test starts here. The database is created or upgraded before the log-on, and the
        /// returned service is the one the handlers are built with.
        /// </summary>
        private async Task<QuasaBex.WorkTasks.SecurityProvider.Droid.SecurityService> LogOnAsync()
        {
            var service = this.environment.NewSecurityService();
            await service.CreateOrUpgradeDatabaseAsync();
            await service.LogOn(this.environment.Configuration("alice", "alice123"), None);
            return service;
        }

        /// <summary>
        /// A server whose one queue comes without a work item list.
        /// </summary>
        private sealed class QueueWithoutItemList : IQueueServiceProvider
        {
            /// <summary>
            /// A new Guid on each call, so only the count of stored queues can be asserted and not
            /// the id.
            /// </summary>
            public Task<IEnumerable<QueueData>> GetQueueItemsAsync(ConfigurationData c, CancellationToken t) => Task.FromResult<IEnumerable<QueueData>>(new[] { new QueueData { Id = Guid.NewGuid(), Name = "Field", WorkItemDataList = null } });

            /// <summary>
            /// This and every other operation below throws NotSupportedException, so
            /// GetQueueItemsAsync is the only call that serves the queue sync.
            /// </summary>
            public Task<string> PickWorkItemAsync(ConfigurationData c, string w, string i, CancellationToken t) => throw new NotSupportedException();

            public Task<string> RecallWorkItemAsync(ConfigurationData c, string w, string i, CancellationToken t) => throw new NotSupportedException();

            public Task<string> PutBackWorkItemInSameQueueAsync(ConfigurationData c, string w, string i, CancellationToken t) => throw new NotSupportedException();

            public Task<string> MoveWorkItemToDifferentQueueAsync(ConfigurationData c, string w, string i, string q, CancellationToken t) => throw new NotSupportedException();

            public Task<string> AllocateQueueItemAsync(ConfigurationData c, string w, string i, string a, CancellationToken t) => throw new NotSupportedException();

            public Task<string> ChangePriorityLevelAsync(ConfigurationData c, string w, string i, int p, CancellationToken t) => throw new NotSupportedException();

            /// <summary>
            /// Nothing to release.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
