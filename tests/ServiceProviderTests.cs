/*
 * Calls each service provider directly against the fixture's server: connectivity, repository
 * lists, log-on and log-off, work items, fill forms with their lookups and submissions, and queue
 * operations. A test's providers all use one MemoryPersistence and one CryptographyProvider. The
 * constructor stores a connected flag, because the forms test shows that a stored "false" makes a
 * call fail with NotConnected. LogOnAsync authenticates and copies the session token and device
 * subscription id into a ConfigurationData, which later calls pass as their session. The fixed
 * Guids are ids of records in the server's data file.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.SecurityProvider.Droid;
using QuasaBex.WorkTasks.ServiceProvider;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The service providers' calls that the app's jobs make, against the stand-in server and its
    /// data.json (users alice/alice123 with all rights, bob/bob123 without queue rights).
    /// </summary>
    public class ServiceProviderTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Work-item and form ids that the assertions expect from the data file.
        /// </summary>
        private static readonly Guid PurchaseOrder = new Guid("10000000-0000-4000-8000-000000000001");
        private static readonly Guid ExpenseClaim = new Guid("10000000-0000-4000-8000-000000000002");
        private static readonly Guid Announcement = new Guid("10000000-0000-4000-8000-000000000003");
        private static readonly Guid VpnTicket = new Guid("10000000-0000-4000-8000-000000000008");
        private static readonly Guid ExpenseClaimForm = new Guid("f0000000-0000-4000-8000-000000000001");

        private readonly ServerFixture server;
        private readonly MemoryPersistence persistence = new MemoryPersistence();
        private readonly CryptographyProvider cryptography;

        public ServiceProviderTests(ServerFixture server)
        {
            this.server = server;
            // Marks the connection as up before any provider is built.
            this.persistence.SetValue("WorkTasks_IsConnectedToServer", "true");
            // The provider reads and writes its stored values through this same persistence.
            this.cryptography = new CryptographyProvider(this.persistence);
        }

        [Fact]
        public async Task ServerAnswersPingAndRepositoryListWhileAClosedPortDoesNotAndASilentOneTimesOut()
        {
            var connectivity = new ConnectivityInfoProvider(this.cryptography, new TestLog());
            Assert.True(await connectivity.GetConnectivityStatusToServer(this.Configuration(), CancellationToken.None));
            // A port that was bound and then released has no listener, so the check returns false
            // instead of throwing.
            Assert.False(await connectivity.GetConnectivityStatusToServer(this.Configuration(ServerFixture.ClosedPortUrl()), CancellationToken.None));

            var repositories = new RepositoryServiceProvider(this.persistence);
            var repository = repositories.GetRepositoryList(this.Configuration()).Single();
            Assert.Equal(this.server.Repository, repository.InstanceName);
            // The password provider's redirect points at the server's "/identity/authorize?" page.
            Assert.Contains(repository.ProviderList, p => p.RedirectUrl.StartsWith(this.server.BaseUrl + "/identity/authorize?", StringComparison.Ordinal));
            // The stored product version equals the ProductVersion that Configuration passes in.
            Assert.Equal("7.2.0", this.persistence.GetValue("WorkTasks_ProductVersion"));

            // The stored timeout (seconds) ends a call to a server that never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The stored timeout of one second ends the request, which surfaces as
            // TaskCanceledException.
            this.persistence.SetValue("WorkTasks_Timeout", "1");
            var silentServer = this.Configuration("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            await Assert.ThrowsAsync<TaskCanceledException>(() => new WorkItemServiceProvider(this.cryptography, this.persistence).GetWorkItemsAsync(silentServer, CancellationToken.None));
            silent.Stop();
        }

        [Fact]
        public async Task LogOnGrantsTheUsersRightsAndLogOffEndsTheSession()
        {
            var (bob, bobResult) = await this.LogOnAsync("bob", "bob123");
            Assert.True(bobResult.HasWorkItemRights && !bobResult.HasQueueRights);
            // The account without queue rights gets offline support enabled centrally. The log-on
            // that follows removes that stored value, as the null check shows, so the order of the
            // two log-ons matters.
            Assert.Equal("True", this.persistence.GetValue("WorkTasks_IsOfflineSupportEnabledFromCentralConfig"));

            var (alice, aliceResult) = await this.LogOnAsync("alice", "alice123");
            Assert.True(aliceResult.HasFillFormRights && aliceResult.HasWorkItemRights && aliceResult.HasQueueRights);
            Assert.NotEqual(Guid.Empty, aliceResult.DeviceSubscriptionId);
            Assert.Null(this.persistence.GetValue("WorkTasks_IsOfflineSupportEnabledFromCentralConfig"));

            var users = new UserServiceProvider(this.persistence, this.cryptography);
            // Both calls carry the session copied into the configuration by LogOnAsync.
            Assert.True(await users.UpdateNotificationSound(alice, "chime", CancellationToken.None));
            Assert.True(await users.LogOffUser(alice, CancellationToken.None));
        }

        [Fact]
        public async Task WorkItemsAreListedPagedSearchedFlaggedAndActedOn()
        {
            var (alice, _) = await this.LogOnAsync("alice", "alice123");
            var workItems = new WorkItemServiceProvider(this.cryptography, this.persistence);
            // Limiting sync to two items makes the first page hold exactly the two newest work
            // items.
            this.persistence.SetValue("WorkTasks_WorkItemsToSync", "2");

            var newest = (await workItems.GetWorkItemsAsync(alice, CancellationToken.None)).WorkItemDataList.ToList();
            Assert.Equal(new[] { PurchaseOrder, ExpenseClaim }, newest.Select(w => w.Id));
            Assert.Equal(ExpenseClaimForm, newest[1].InvokeFormMetadata.Id);
            // The attachment list for the synced items holds one file.
            Assert.Equal("quote-Q-2024-118.txt", (await workItems.GetAttachmentsForWorkItemsAsync(alice, CancellationToken.None)).WorkItemAttachmentDataList.Single().FileName);

            // The older page starts from the timestamp of the last item on the first page and
            // returns the remaining two items, newest first.
            var older = await workItems.GetOlderWorkItemsAsync(alice, newest[1].Timestamp, CancellationToken.None);
            Assert.Equal(new[] { VpnTicket, Announcement }, older.Select(w => w.Id));
            // The search for "LAPTOPS" in capitals still finds one item.
            Assert.Equal(PurchaseOrder, (await workItems.SearchWorkItemsAsync(alice, "LAPTOPS", CancellationToken.None)).Single().Id);

            // Fetching again shows the flag on the first item.
            Assert.True(await workItems.UpdateWorkItemFlag(alice, newest[0], CancellationToken.None));
            Assert.True((await workItems.GetWorkItemsAsync(alice, CancellationToken.None)).WorkItemDataList.First().IsFlagged);

            // A refusal with a description is returned for the page; one without is thrown as its code.
            var dismiss = new WorkItemSubmissionData { WorkItemId = Announcement, WorkflowName = "Announcements" };
            // With no ButtonClicked set, the server's refusal text is returned as the result, not
            // thrown.
            Assert.Equal("No action was chosen for the work item.", await workItems.ActOnWorkItem(alice, dismiss, CancellationToken.None));
            dismiss.ButtonClicked = "Dismiss";
            Assert.Equal(string.Empty, await workItems.ActOnWorkItem(alice, dismiss, CancellationToken.None));
            // Dismissing the same item a second time is refused without a description, so it is
            // thrown with CannotActOnWorkItem.
            Assert.Equal(ServiceProviderErrorConstants.CannotActOnWorkItem, (await Assert.ThrowsAsync<WorkTasksException>(() => workItems.ActOnWorkItem(alice, dismiss, CancellationToken.None))).ErrorCode);
        }

        [Fact]
        public async Task FormsViewsLookupsGridsAndCustomFilesAreFetched()
        {
            var (alice, _) = await this.LogOnAsync("alice", "alice123");
            var forms = new FillFormServiceProvider(this.cryptography, this.persistence);

            var metadata = await forms.GetFillFormsAsync(alice, CancellationToken.None);
            Assert.Equal("Forms", metadata.FillFormLabel);
            Assert.Equal(new[] { "Expense claim", "Leave request" }, metadata.FillFormData.Select(f => f.Title));
            Assert.Equal("Leave request", metadata.LandingInstanceForm.Title);
            // The defaults carry the virtual actor id of the signed-in user.
            Assert.Equal(new Guid("a11ce000-0000-4000-8000-0000000000a1"), metadata.FormPageDefaultsData.VirtualActorId);
            Assert.Contains("expense-claim", (await forms.GetViewAndViewModelByFormId(alice, ExpenseClaimForm, CancellationToken.None)).ViewAndViewModel);

            // A second fetch with the hash the server gave is answered 138 and keeps the caller's object.
            var lookup = await forms.GetLookupDataByTitle(alice, new FormLookupData { Name = "Countries" }, CancellationToken.None);
            Assert.Contains("Germany", lookup.Data);
            // Sending the filled object back includes its hash, so the unchanged data is not sent
            // again and the same instance is returned. The grid fetch below behaves the same way.
            Assert.Same(lookup, await forms.GetLookupDataByTitle(alice, lookup, CancellationToken.None));
            var grid = await forms.GetGridDataByTitle(alice, new FormGridData { Name = "CostCentres" }, CancellationToken.None);
            Assert.Contains("CC-200", grid.Data);
            Assert.Same(grid, await forms.GetGridDataByTitle(alice, grid, CancellationToken.None));

            Assert.Equal("app.custom.js", (await forms.GetFormsCustomJavaScriptFiles(alice, CancellationToken.None)).Single().Name);
            Assert.Contains("app.styles.css", (await forms.GetFormsCustomStyleSheets(alice, CancellationToken.None)).Select(f => f.Name));
            Assert.Contains("window.jQuery", (await forms.GetFormsCustomJqueryFiles(alice, CancellationToken.None)).Data);
            Assert.Equal(new[] { "New expense claim", "Request leave" }, (await forms.GetFormLinksAsync(alice, CancellationToken.None)).Select(l => l.FormLinkTitle));

            // Offline, nothing is sent.
            this.persistence.SetValue("WorkTasks_IsConnectedToServer", "false");
            // Once the stored flag is "false", the provider throws NotConnected before contacting
            // the server.
            Assert.Equal((int)ErrorCode.NotConnected, (await Assert.ThrowsAsync<WorkTasksException>(() => forms.GetFillFormsAsync(alice, CancellationToken.None))).ErrorCode);
        }

        [Fact]
        public async Task FilledFormsAttachmentsAndWorkflowCallsAreSent()
        {
            var (alice, _) = await this.LogOnAsync("alice", "alice123");
            var forms = new FillFormServiceProvider(this.cryptography, this.persistence);

            // An empty string means the server accepted the form, and a refusal comes back as its
            // message text.
            Assert.Equal(string.Empty, await forms.SubmitFillForm(alice, new FormSubmissionData { Title = "Expense claim", Version = "3", InstanceXml = "<Claim/>" }, CancellationToken.None));
            Assert.Equal("The form 'Unknown' is not available.", await forms.SubmitFillForm(alice, new FormSubmissionData { Title = "Unknown" }, CancellationToken.None));

            var receipt = new FormAttachmentData { Id = Guid.NewGuid(), FileName = "receipt.txt", FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes("Taxi 23.50 EUR")) };
            // The attachment content is sent as Base64 of its UTF-8 bytes.
            Assert.True(await forms.SubmitFormAttachmentData(alice, receipt, CancellationToken.None));

            Assert.Equal("Workflow 'ExpenseClaim' started.", await forms.SubmitFormInvokeWorkflowData(alice, new FormInvokeWorkflowData { FormId = ExpenseClaimForm, ButtonText = "Submit" }, CancellationToken.None));
            var unknown = await Assert.ThrowsAsync<WorkTasksException>(() => forms.SubmitFormInvokeWorkflowData(alice, new FormInvokeWorkflowData { FormId = Guid.NewGuid() }, CancellationToken.None));
            // A form id the server does not know is thrown with error code 110.
            Assert.Equal(110, unknown.ErrorCode);
        }

        [Fact]
        public async Task QueueItemsArePickedPutBackAllocatedRecalledReprioritisedAndMoved()
        {
            var (alice, _) = await this.LogOnAsync("alice", "alice123");
            var queues = new QueueServiceProvider(this.cryptography, this.persistence);

            var all = (await queues.GetQueueItemsAsync(alice, CancellationToken.None)).ToList();
            var support = all.Single(q => q.Name == "Support");
            var escalations = all.Single(q => q.Name == "Escalations");
            // The "Support" queue allows picking, and "Escalations" does not allow allocation.
            Assert.True(support.AccessRightsData.CanPickItems && !escalations.AccessRightsData.CanAllocateItems);
            var printer = support.WorkItemDataList.Single(w => w.Subject.Contains("printer"));
            var password = support.WorkItemDataList.Single(w => w.Subject.Contains("password"));

            Assert.Equal(string.Empty, await queues.PickWorkItemAsync(alice, printer.WorkflowName, printer.Id.ToString(), CancellationToken.None));
            // A second pick of the same item comes back as the server's message, not as an
            // exception.
            Assert.Equal("The work item is already allocated to alice.", await queues.PickWorkItemAsync(alice, printer.WorkflowName, printer.Id.ToString(), CancellationToken.None));
            Assert.Equal(string.Empty, await queues.PutBackWorkItemInSameQueueAsync(alice, printer.WorkflowName, printer.Id.ToString(), CancellationToken.None));

            // Allocation needs the virtual actor id the queue lists for the user.
            var virtualActorId = support.Users.Single(u => u.Name == "alice").VirtualActorId.ToString();
            // Each call acts on the state the previous one left: allocate, recall, reprioritise,
            // then move to "Escalations".
            Assert.Equal(string.Empty, await queues.AllocateQueueItemAsync(alice, password.WorkflowName, password.Id.ToString(), virtualActorId, CancellationToken.None));
            Assert.Equal(string.Empty, await queues.RecallWorkItemAsync(alice, password.WorkflowName, password.Id.ToString(), CancellationToken.None));
            Assert.Equal(string.Empty, await queues.ChangePriorityLevelAsync(alice, password.WorkflowName, password.Id.ToString(), 3, CancellationToken.None));
            Assert.Equal(string.Empty, await queues.MoveWorkItemToDifferentQueueAsync(alice, password.WorkflowName, password.Id.ToString(), escalations.Id.ToString(), CancellationToken.None));
            // A new fetch finds the item under "Escalations" with priority "3", as a string.
            var moved = (await queues.GetQueueItemsAsync(alice, CancellationToken.None)).Single(q => q.Id == escalations.Id).WorkItemDataList.Single(w => w.Id == password.Id);
            Assert.Equal("3", moved.Priority);

            // Without queue rights the server answers 403, shown as 135.
            var (bob, _) = await this.LogOnAsync("bob", "bob123");
            Assert.Equal(135, (await Assert.ThrowsAsync<WorkTasksException>(() => queues.GetQueueItemsAsync(bob, CancellationToken.None))).ErrorCode);
        }

        private ConfigurationData Configuration(string serverPath = null)
        {
            // Only the server address can vary. Device id and product version are fixed, and the
            // session is added by LogOnAsync.
            return new ConfigurationData { ServerPath = serverPath ?? this.server.BaseUrl, Repository = this.server.Repository, DeviceId = "test-device", ProductVersion = "7.2.0" };
        }

        /// <summary>
        /// Logs on as the page does and returns the session's configuration with the result.
        /// </summary>
        private async Task<(ConfigurationData, RegistrationResultData)> LogOnAsync(string userName, string password)
        {
            var configuration = this.Configuration();
            configuration.UserName = userName;
            configuration.Password = password;
            // The registration repeats the configuration's credentials and device id.
            var registration = new RegistrationData { DeviceId = configuration.DeviceId, DeviceName = "Test device", UserName = userName, Password = password };
            var result = await new UserServiceProvider(this.persistence, this.cryptography).AuthenticateUser(configuration, registration, CancellationToken.None);
            // Later calls authenticate with the token and subscription id copied here.
            configuration.SessionToken = result.SessionToken;
            configuration.DeviceSubscriptionId = result.DeviceSubscriptionId;
            return (configuration, result);
        }
    }
}
