/*
 * Drives the app's view models end to end against a test server, one user flow per test. Each test
 * starts the app through the helpers with a Screens navigator. It then waits with At<T> for the
 * state name and view model type the state manager reports, and calls the view model as the page
 * would. View-model work completes asynchronously, so results are awaited with Until, which polls
 * a condition. The constructor points the app's data directory at a fresh temporary folder, and
 * Dispose uninitializes the app and deletes that folder, so every test begins as a first start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using QuasaBex.WorkTasks.Droid;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Forms;
using QuasaBex.WorkTasks.Localization;
using QuasaBex.WorkTasks.ViewModels;
using QuasaBex.WorkTasks.ViewModels.ViewModels;
using Xunit;

namespace QuasaBex.WorkTasks.Tests
{
    /// <summary>
    /// The user jobs through the view models as the app joins them (App: container, services, state
    /// manager), with this class's navigator in place of the page, against the stand-in server
    /// (alice/alice123: all rights, landing form "Leave request", inbox item EC-77 with the
    /// "Expense claim" form). The stand-in's data folder is process-wide, so these run alone.
    /// </summary>
    [Collection(StartTests.Collection)]
    public sealed class ViewModelTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// Ids of the server's expense claim form, its inbox item and its navigation link, passed
        /// as strings to the Show...View calls.
        /// </summary>
        private static readonly Guid ExpenseClaimForm = new Guid("f0000000-0000-4000-8000-000000000001");
        private static readonly Guid ExpenseClaimItem = new Guid("10000000-0000-4000-8000-000000000002");
        private static readonly Guid ExpenseClaimLink = new Guid("1e000000-0000-4000-8000-000000000001");

        private readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own empty data
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wt-vm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Receives every screen change from the state manager; the helpers read the current screen
        /// from it.
        /// </summary>
        private readonly Screens screens = new Screens();

        public ViewModelTests(ServerFixture server)
        {
            this.server = server;
            // Set before any InitializeAsync call so the app keeps its files under this test's
            // folder.
            Application.DataDirectory = this.folder;
        }

        public void Dispose()
        {
            // Uninitializing first lets the next test's InitializeAsync start over; the recursive
            // delete then removes everything the app stored.
            App.Current.Uninitialize();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public async Task FirstStartAcceptsTheEulaRegistersTheDeviceAndSyncsToTheLandingForm()
        {
            var configuration = await this.StartAtConfigurationAsync();

            // An address where nothing listens makes the repository load fail, and the view model
            // then shows the message for code 130.
            configuration.ServerPath = ServerFixture.ClosedPortUrl();
            configuration.LoadRepositories();
            // LoadRepositories returns before the request finishes, so the error is awaited rather
            // than read at once.
            await Until(() => configuration.ErrorMessage != null);
            Assert.Equal(Utility.GetErrorMessageForCode(130), configuration.ErrorMessage);

            configuration.ServerPath = this.server.BaseUrl;
            configuration.LoadRepositories();
            await Until(() => configuration.Repositories != null);
            // On success the server's repository is preselected, and the providers arrive in the
            // order the assertion lists.
            Assert.Equal(this.server.Repository, configuration.SelectedRepository);
            Assert.Equal(new[] { "WorkTasks", "SSO" }, configuration.Providers.Select(item => item.Value));
            // The single sign-in URL stays empty until SSO is chosen; selecting it builds the
            // server's authorize address.
            Assert.Equal(string.Empty, configuration.SingleSignInUrl);
            configuration.SelectedProvider = "SSO";
            Assert.StartsWith(this.server.BaseUrl + "/identity/authorize?", configuration.SingleSignInUrl, StringComparison.Ordinal);
            // Switched back so the password log-on below goes through the app's own provider.
            configuration.SelectedProvider = "WorkTasks";

            // Cleared so the next Until waits for the log-on error, not the one left by the closed
            // port.
            configuration.ErrorMessage = null;
            configuration.UserName = "alice";
            configuration.Password = "wrong";
            configuration.LogOn();
            await Until(() => configuration.ErrorMessage != null);
            Assert.Equal(Utility.GetErrorMessageForCode(114), configuration.ErrorMessage);
            // A rejected log-on also clears the password field.
            Assert.Null(configuration.Password);

            // The blanks around the password don't block the log-on: the flow still reaches sync
            // and the landing form.
            configuration.Password = " alice123 ";
            configuration.LogOn();
            (await this.screens.At<SyncHandlerViewModel>("SYNCHANDLER")).Initialize();
            // After sync, the state manager moves on to the landing form, which the test
            // initializes as the page would.
            var form = await this.screens.At<DashboardFormViewModel>("DASHBOARDFORM");
            form.Initialize();
            await Until(() => form.FormDetail != null);
            Assert.Equal("Leave request", form.FormDetail.Title);
            Assert.False(string.IsNullOrEmpty(form.FormDetail.ViewAndViewModel));
            Assert.NotNull(form.FormPageDefaults);
            // The synced lookup data includes the "Countries" list.
            Assert.Contains(form.FormLookupData, item => item.Name == "Countries");
        }

        [Fact]
        public async Task LogOffEndsTheSessionAndTheNextStartOpensTheLogOnPage()
        {
            (await this.SignInAsync()).LogOff("0");
            // Logging off returns the app to the log-on screen.
            await this.screens.At<LoginViewModel>("LOGIN");

            // The app starts again: the EULA and the registration stay, only the session ended.
            App.Current.Uninitialize();
            // The data folder is kept, so the persisted EULA acceptance and registration survive
            // the restart.
            Assert.True(await App.Current.InitializeAsync(string.Empty, CancellationToken.None));
            // The in-memory cache is dropped so the restart works only from what was persisted.
            App.Current.StateManager.ResetApplicationCache();
            // A new navigator, so At cannot match the LOGIN state left on the old one.
            var restarted = new Screens();
            App.Current.StateManager.Start(restarted, "MAIN");
            (await restarted.At<MainViewModel>("MAIN")).Initialize();
            var login = await restarted.At<LoginViewModel>("LOGIN");
            // The user name comes back from the stored registration; only the password must be
            // typed again.
            Assert.Equal("alice", login.UserName);
            login.Password = "alice123";
            login.LogOn();
            // Reaching sync shows that log-on worked without going through the configuration
            // screen.
            await restarted.At<SyncHandlerViewModel>("SYNCHANDLER");
        }

        [Fact]
        public async Task SingleSignOnCodeFromTheRedirectRegistersTheDevice()
        {
            var configuration = await this.StartAtConfigurationAsync();
            configuration.ServerPath = this.server.BaseUrl;
            configuration.LoadRepositories();
            await Until(() => configuration.Repositories != null);
            configuration.SelectedProvider = "SSO";

            // The sign-in page in the WebView ends on the redirect carrying the code, which the web
            // view client hands to the security service.
            var response = await ServerFixture.SignInPageAsync(configuration.SingleSignInUrl, "alice", "alice123");
            // The sign-in page answers with a redirect, and its Location header is the URL the web
            // view would end on.
            string redirect = response.Headers.Location.ToString();

            // The redirect target carries the authorization code as its query value.
            Assert.StartsWith("https://www.worktasksprodummy.com/?code=", redirect, StringComparison.Ordinal);
            // Handing the redirect to the security service, as the web view client does, gives the
            // configuration view model its code.
            App.Current.SecurityService.TemporarySingleSignInUrl = redirect;
            // The code is the unescaped text after the first '='; for example, "?code=a%2Bb" gives
            // "a+b".
            Assert.Equal(Uri.UnescapeDataString(redirect.Substring(redirect.IndexOf('=') + 1)), configuration.AuthorizationCode);
            configuration.LogOn();
            await this.screens.At<SyncHandlerViewModel>("SYNCHANDLER");
            // The code alone registered the device: the active session belongs to the test user.
            Assert.Equal("alice", App.Current.SecurityService.ActiveSession.UserName);
            // This flag is set after a single sign-on log-on.
            Assert.True(configuration.LogOntoMelnovoConnectOrAim);
        }

        [Fact]
        public async Task DemoModeShowsTheDemoInboxAndSubmitsTheDemoFormWithoutAServer()
        {
            var configuration = await this.StartAtConfigurationAsync();
            // Demo mode goes straight to the inbox without a server.
            configuration.StartDemoMode();

            var inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            Assert.True(inbox.IsDemoMode);
            // The demo inbox always holds five items.
            Assert.Equal(5, inbox.WorkItems.Length);
            // The flag's old value is kept so the wait below can see it flip.
            bool flagged = inbox.WorkItems[0].IsFlagged;
            inbox.UpdateWorkItemFlag(inbox.WorkItems[0].Id.ToString());
            // The wait needs both the success flag and the changed item, because the update
            // reports back asynchronously.
            await Until(() => inbox.UpdateFlagSuccess && inbox.WorkItems[0].IsFlagged != flagged);

            inbox.ShowFillFormList();
            var forms = await this.screens.At<FillFormViewModel>("FILLFORM");
            forms.Initialize();
            await Until(() => forms.FillForms != null);
            // Assert.Single checks there is exactly one demo form and returns it for opening.
            forms.ShowFormDetailView(Assert.Single(forms.FillForms).Id.ToString());
            var form = await this.OpenFormAsync();
            Assert.Equal("Work Order Request", form.FormDetail.Title);

            // Any XML is accepted in demo mode, and the confirmation comes without a request.
            form.SubmitForm("<order>1</order>");
            await Until(() => form.FormSubmissionMessage != null);
            Assert.Equal("Work Order Request submitted successfully.", form.FormSubmissionMessage);
        }

        [Fact]
        public async Task FormIsSubmittedOnlineAndGoesToTheOutboxOffline()
        {
            var form = await this.OpenExpenseClaimAsync(await this.SignInAsync());

            form.SubmitForm("<claim>1</claim>");
            await Until(() => form.FormSubmissionMessage != null);
            Assert.Equal("Expense claim submitted successfully.", form.FormSubmissionMessage);
            // The server log records what it received, so finding the XML there proves the
            // submission went online.
            Assert.Contains("<claim>1</claim>", await this.server.LogAsync());

            // Offline: no connectivity checks, the server counts as unreachable.
            App.Current.SecurityService.ClearTimerForConnectivity();
            // With this persisted flag set to "False", the next submission is treated as offline
            // and goes to the outbox.
            App.Current.SecurityService.PersistenceProvider.SetValue("WorkTasks_IsConnectedToServer", bool.FalseString);
            form.SubmitForm("<claim>2</claim>");
            await Until(() => form.FormSubmissionMessage.StartsWith("Expense claim saved to outbox", StringComparison.Ordinal));
            // One queued submission, and the server never saw it.
            Assert.Equal(1, form.OutboxCount);
            Assert.DoesNotContain("<claim>2</claim>", await this.server.LogAsync());

            // The next form from the same screen is a submission of its own.
            form.SubmitForm("<claim>3</claim>");
            // A second offline submit from the same screen adds its own entry rather than
            // replacing the first, so the count reaches two.
            await Until(() => form.OutboxCount == 2);

            form.ShowOutbox();
            var outbox = await this.screens.At<OutboxViewModel>("OUTBOX");
            outbox.Initialize();
            await Until(() => outbox.PendingFormSubmissions != null);
            // The outbox lists both queued submissions under the form's title.
            Assert.Equal(new[] { "Expense claim", "Expense claim" }, outbox.PendingFormSubmissions.Select(item => item.Title));
        }

        [Fact]
        public async Task DraftIsSavedReopenedAndSentThenShownReadOnlyFromSentItems()
        {
            var form = await this.SignInAsync();
            form.ShowApplicationSettings();
            var settings = await this.screens.At<SettingsViewModel>("SETTINGS");
            // Drafts can only be saved once this setting is on.
            settings.IsSaveAsDraftEnabled = true;
            settings.Done();
            // Done on settings returns to the same landing view model instance, not a new one.
            Assert.Same(form, await this.screens.At<DashboardFormViewModel>("DASHBOARDFORM"));

            form.SaveAsDraft("<leave>3</leave>");
            await Until(() => form.FormSubmissionMessage != null);
            Assert.Equal(LocalizationManager.GetLocalizedString("FillForm_SaveAsDraft_Success"), form.FormSubmissionMessage);
            // One draft stored locally.
            Assert.Equal(1, form.DraftCount);

            form.ShowDrafts();
            var drafts = await this.screens.At<DraftsViewModel>("DRAFTS");
            drafts.Initialize();
            await Until(() => drafts.DraftForms != null);
            drafts.ShowFormDetailView(Assert.Single(drafts.DraftForms).Id.ToString());
            // Opening a draft gives a new form screen whose InstanceXml is the saved draft.
            form = await this.OpenFormAsync();
            Assert.Equal("<leave>3</leave>", form.InstanceXml);
            form.SubmitForm("<leave>4</leave>");
            await Until(() => form.FormSubmissionMessage != null);
            // Submitting a draft removes it from the drafts.
            Assert.Equal(0, form.DraftCount);

            // Done from a form opened out of drafts returns to the drafts list.
            form.Done();
            drafts = await this.screens.At<DraftsViewModel>("DRAFTS");
            drafts.Initialize();
            await Until(() => drafts.DraftForms != null);
            Assert.Empty(drafts.DraftForms);

            drafts.ShowSentItems();
            var sent = await this.screens.At<SentItemsViewModel>("SENTITEMS");
            sent.Initialize();
            await Until(() => sent.SubmittedForms != null);
            sent.ShowFormDetailView(Assert.Single(sent.SubmittedForms).Id.ToString());
            form = await this.OpenFormAsync();
            // A form opened from sent items is read-only and shows the XML that was submitted.
            Assert.True(form.IsReadOnly);
            Assert.Equal("<leave>4</leave>", form.InstanceXml);
        }

        [Fact]
        public async Task OlderInboxItemsArePagedInAndStayWhenTheInboxOpensAgain()
        {
            var landing = await this.SignInAsync();
            landing.ShowApplicationSettings();
            var settings = await this.screens.At<SettingsViewModel>("SETTINGS");
            // Syncing one inbox item at a time leaves older items on the server, which enables
            // loading more.
            settings.WorkItemsToSync = "1";
            settings.Done();
            (await this.screens.At<DashboardFormViewModel>("DASHBOARDFORM")).ShowWorkItemList();
            var inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            inbox.LoadWorkItems();
            // Both conditions are awaited: one item loaded and the load-more option on.
            await Until(() => inbox.WorkItems.Length == 1 && inbox.LoadMoreWorkItemsEnabled);
            inbox.LoadOlderWorkItems();
            // The older page is appended, giving two items.
            await Until(() => inbox.WorkItems.Length == 2);

            inbox.ShowFillFormList();
            (await this.screens.At<FillFormViewModel>("FILLFORM")).ShowWorkItemList();
            inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            // Checked right after Initialize, without Until: reopening the inbox keeps the
            // paged-in items instead of refetching one.
            Assert.Equal(2, inbox.WorkItems.Length);
        }

        [Fact]
        public async Task WorkItemFormLeavesTheInboxOnceSubmittedAndANavigationLinkOpensItsForm()
        {
            var landing = await this.SignInAsync();
            landing.ShowWorkItemList();
            var inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            inbox.ShowFormDetailView(ExpenseClaimItem.ToString());
            var form = await this.OpenFormAsync();
            Assert.Equal("Expense claim", form.FormDetail.Title);
            // A form opened from an inbox item arrives with that item's instance XML filled in.
            Assert.NotNull(form.InstanceXml);

            // Sending the filled XML back completes the item.
            form.SubmitForm(form.InstanceXml);
            await Until(() => form.FormSubmissionMessage != null);
            form.Done();
            inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            // WorkItems is null until the inbox reloads; afterwards the submitted item must be
            // gone.
            await Until(() => inbox.WorkItems != null && inbox.WorkItems.All(item => item.Id != ExpenseClaimItem));

            // The link opens its target form: the title comes from the link, the id from the form.
            inbox.ShowFormLinkDetailView(ExpenseClaimLink.ToString());
            form = await this.OpenFormAsync();
            Assert.Equal("New expense claim", form.FormDetail.FormLinkTitle);
            Assert.Equal(ExpenseClaimForm, form.FormDetail.Id);

            // The account page shows the registration and goes back where it was opened.
            form.Done();
            (await this.screens.At<WorkItemViewModel>("WORKITEM")).ShowConfiguration();
            // The account page shows the stored server and user.
            var configuration = await this.screens.At<ConfigurationViewModel>("CONFIGURATION");
            Assert.Equal(this.server.BaseUrl, configuration.ServerPath);
            Assert.Equal("alice", configuration.UserName);
            configuration.Done();
            // Done returns to the inbox, the screen the account page was opened from.
            await this.screens.At<WorkItemViewModel>("WORKITEM");

            // A link on the landing form opens the link's form, which goes back to the landing form.
            (await this.screens.At<WorkItemViewModel>("WORKITEM")).ShowDashboardForm();
            // The landing form is a form screen, so it is opened like any other.
            form = await this.OpenFormAsync();
            form.ShowFormLinkDetailView(ExpenseClaimLink.ToString());
            form = await this.OpenFormAsync();
            Assert.Equal(ExpenseClaimForm, form.FormDetail.Id);
            // Done on a linked form returns to the landing form.
            form.Done();
            Assert.Equal("Leave request", (await this.OpenFormAsync()).FormDetail.Title);

            // The queues' priority change shows the usual error for a priority that is no number.
            (await this.screens.At<DashboardFormViewModel>("DASHBOARDFORM")).ShowQueue();
            var queue = await this.screens.At<QueueViewModel>("QUEUE");
            // An empty priority is no number and yields the message for code 100.
            queue.ChangePriorityLevel(string.Empty);
            await Until(() => queue.ErrorMessage != null);
            Assert.Equal(Utility.GetErrorMessageForCode(100), queue.ErrorMessage);
        }

        [Fact]
        public async Task FormUploadsAttachmentsStartsWorkflowsAndReadsTagsAndTheLocation()
        {
            var form = await this.OpenExpenseClaimAsync(await this.SignInAsync());

            // The page sends the file name, path and base64 content as JSON; the three bytes 1, 2,
            // 3 encode to "AQID".
            form.UploadAttachment("{\"FileName\":\"receipt.txt\",\"FilePath\":\"receipt.txt\",\"FileData\":\"" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "\"}");
            await Until(() => form.IsAttachmentUploaded);
            // The JSON carries the button text and the instance XML; the server replies with the
            // workflow it started.
            form.InvokeWorkflow("{\"buttonText\":\"Escalate\",\"instanceXml\":\"<claim>5</claim>\"}");
            await Until(() => form.FormSubmissionMessage != null);
            Assert.Equal("Workflow 'ExpenseClaim' started.", form.FormSubmissionMessage);
            // One read of the server log covers both the upload and the workflow request.
            string log = await this.server.LogAsync();
            Assert.Contains("receipt.txt", log);
            Assert.Contains("<claim>5</claim>", log);

            var tags = new TagSource();
            // Putting the tag source in place of the main activity lets the test raise the NFC
            // event that ScanRFIDTag listens for.
            App.Current.RFIDReader.MainActivity = tags;
            form.ScanRFIDTag();
            // Raised only after ScanRFIDTag, since Raise reaches only handlers that are already
            // attached.
            tags.Raise(new RFIDResponseEventArgs(RFIDResponseEventType.TagFound, "ASSET-0042"));
            await Until(() => form.RFIDTag != null);
            Assert.Equal("ASSET-0042", form.RFIDTag);

            // The geolocator reports this fixed position.
            Plugin.Geolocator.CrossGeolocator.DevicePosition = new Plugin.Geolocator.Abstractions.Position(52.52, 13.405);
            form.GetGeolocation();
            await Until(() => form.Geolocation != null);
            // Latitude and longitude come back as strings in a JSON object.
            Assert.Equal("{\"latitude\":\"52.52\",\"longitude\":\"13.405\"}", form.Geolocation);
            // With both location permissions denied, GetGeolocation reports the message for code
            // 145 instead of a position.
            ActivityHost.SetPermission(Manifest.Permission.AccessFineLocation, false);
            ActivityHost.SetPermission(Manifest.Permission.AccessCoarseLocation, false);
            try
            {
                form.GetGeolocation();
                await Until(() => form.ErrorMessage != null);
                Assert.Equal(Utility.GetErrorMessageForCode(145), form.ErrorMessage);
            }
            finally
            {
                // Restored in finally so later tests in the process can read the location again.
                ActivityHost.SetPermission(Manifest.Permission.AccessFineLocation, true);
                ActivityHost.SetPermission(Manifest.Permission.AccessCoarseLocation, true);
            }
        }

        [Fact]
        public async Task WorkItemAttachmentIsSavedToDownloadsAndOpenedOrShowsTheAttachmentError()
        {
            var landing = await this.SignInAsync();
            landing.ShowWorkItemList();
            var inbox = await this.screens.At<WorkItemViewModel>("WORKITEM");
            inbox.Initialize();
            inbox.ShowFormDetailView(ExpenseClaimItem.ToString());
            var form = await this.OpenFormAsync();
            // The test runs as Android, so the Android attachment path below applies.
            Assert.False(form.IsiOS);

            // The page asks for the attachment (from the server: offline attachments are off), then opens data:attachment.
            form.ViewAttachment("{\"FileName\":\"quote-Q-2024-118.txt\"}");
            // The attachment bytes land in the security service, where the web view client reads
            // them.
            await Until(() => App.Current.SecurityService.AttachmentFileData != null);
            // Captures the intent that opens the saved file; TrySetResult ignores any later
            // intent.
            var opened = new TaskCompletionSource<Android.Content.Intent>();
            Action<Android.Content.Intent> onOpened = intent => opened.TrySetResult(intent);
            ActivityHost.ExternalActivityStarted += onOpened;
            try
            {
                using (var view = new Android.Webkit.WebView(Application.Context))
                {
                    // On "data:attachment" this client saves the attachment bytes to a file and
                    // starts an external activity to open it.
                    view.SetWebViewClient(new ExtendedWebViewClient(null));
                    // The navigation has to run on the activity thread, so it goes through Invoke.
                    ActivityHost.Invoke(() => view.Navigate("data:attachment"));
                    // Waits up to 30 seconds; the intent's Data is the saved file's URI.
                    string file = (await opened.Task.WaitAsync(TimeSpan.FromSeconds(30))).Data.ToString();
                    // The file is stored under Download with its original name, and its text is
                    // the server's content.
                    Assert.EndsWith("/files/Download/quote-Q-2024-118.txt", file, StringComparison.Ordinal);
                    Assert.StartsWith("Quote Q-2024-118", File.ReadAllText(new Uri(file).LocalPath));
                }
            }
            finally
            {
                // Unsubscribed so the handler doesn't react to other tests' activities.
                ActivityHost.ExternalActivityStarted -= onOpened;
            }

            // A file the server doesn't have sets the attachment error flag instead.
            form.ViewAttachment("{\"FileName\":\"missing.txt\"}");
            await Until(() => form.ShowAttachmentErrorMessage);
        }

        #region Helpers

        /// <summary>
        /// Polls every 20 ms and fails after 30 seconds; a condition that turns true after 100 ms
        /// returns after about five delays.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Failing the assertion ends the test with a message instead of hanging.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "The view model did not get there in time.");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Starts the app at MAIN as the page does, and accepts the EULA of a first start.
        /// </summary>
        private async Task<ConfigurationViewModel> StartAtConfigurationAsync()
        {
            // Initialization must succeed before the state manager can start.
            Assert.True(await App.Current.InitializeAsync(string.Empty, CancellationToken.None));
            // The state manager reports each screen to this navigator through TransitionToState.
            App.Current.StateManager.Start(this.screens, "MAIN");
            (await this.screens.At<MainViewModel>("MAIN")).Initialize();
            (await this.screens.At<EulaViewModel>("EULA")).OnEulaAccept();
            // With a fresh data folder, accepting the EULA leads to configuration; this path works
            // only for a first start.
            return await this.screens.At<ConfigurationViewModel>("CONFIGURATION");
        }

        /// <summary>
        /// Registers alice and syncs; returns the landing form.
        /// </summary>
        private async Task<DashboardFormViewModel> SignInAsync()
        {
            // Built on the first-start path, so it can run only once per test.
            var configuration = await this.StartAtConfigurationAsync();
            configuration.ServerPath = this.server.BaseUrl;
            configuration.UserName = "alice";
            configuration.Password = "alice123";
            configuration.LogOn();
            (await this.screens.At<SyncHandlerViewModel>("SYNCHANDLER")).Initialize();
            // After sync the state manager shows the landing form, which is opened and returned.
            return await this.OpenFormAsync();
        }

        private async Task<DashboardFormViewModel> OpenExpenseClaimAsync(DashboardFormViewModel landing)
        {
            landing.ShowFillFormList();
            var forms = await this.screens.At<FillFormViewModel>("FILLFORM");
            // A form id opens that form directly from the fill-form list, without initializing the
            // list first.
            forms.ShowFormDetailView(ExpenseClaimForm.ToString());
            return await this.OpenFormAsync();
        }

        /// <summary>
        /// Waits for a new form screen and opens its form as the page does.
        /// </summary>
        private async Task<DashboardFormViewModel> OpenFormAsync()
        {
            // If the state is already DASHBOARDFORM this returns at once with the current view
            // model.
            var form = await this.screens.At<DashboardFormViewModel>("DASHBOARDFORM");
            form.Initialize();
            // FormDetail is set once the form has loaded, so callers receive a ready form.
            await Until(() => form.FormDetail != null);
            return form;
        }

        #endregion

        /// <summary>
        /// Stands in for the page: records the screen the state manager shows.
        /// </summary>
        private sealed class Screens : IUINavigator
        {
            /// <summary>
            /// The lock guards current and state, which TransitionToState writes while At polls
            /// them.
            /// </summary>
            private readonly object sync = new object();
            private IViewModel current;
            private string state;

            /// <summary>
            /// Polls until both the state name and the view model type match, then returns that
            /// view model; At&lt;LoginViewModel&gt;("LOGIN") keeps waiting while the state is still
            /// MAIN.
            /// </summary>
            public async Task<T> At<T>(string expectedState) where T : class, IViewModel
            {
                await Until(() =>
                {
                    lock (this.sync)
                    {
                        return this.state == expectedState && this.current is T;
                    }
                });
                lock (this.sync)
                {
                    return (T)this.current;
                }
            }

            public void SetLocator(IViewModel locatorViewModel)
            {
            }

            /// <summary>
            /// Only the latest transition is kept, so At sees just the current screen, never
            /// earlier ones.
            /// </summary>
            public void TransitionToState(IViewModel viewModel, string state)
            {
                lock (this.sync)
                {
                    this.current = viewModel;
                    this.state = state;
                }
            }

            public void RaisePropertyChanged(IViewModel viewModel, string propertyName)
            {
            }
        }
    }
}
