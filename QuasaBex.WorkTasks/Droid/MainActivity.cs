namespace QuasaBex.WorkTasks.Droid
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using Android;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Gms.Common;
    using Android.Gms.Common.Apis;
    using Android.Nfc;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using Android.Webkit;
    using AndroidX.Core.Content;
    using Firebase.Messaging;
    using Java.Lang;
    using Plugin.CurrentActivity;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.Forms;
    using Xamarin.Essentials;

    /// <summary>
    /// Class to perform actions on the main activity.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [Activity(Theme = "@style/splash", LaunchMode = LaunchMode.SingleTask, ConfigurationChanges = ConfigChanges.Mcc | ConfigChanges.Mnc | ConfigChanges.Locale | ConfigChanges.Touchscreen | ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Navigation | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.UiMode | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.FontScale, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MainActivity : Activity, INotifyResponseReceived
    {
        /// <summary>
        /// The application path.
        /// </summary>
        private const string AppPath = "file:///android_asset/app.html";

        /// <summary>
        /// The result callbacks.
        /// </summary>
        private readonly ConcurrentDictionary<int, Action<object>> resultCallbacks = new ConcurrentDictionary<int, Action<object>>();

        /// <summary>
        /// The main webview to have client and chrome client events.
        /// </summary>
        private WebView mainWebView;

        /// <summary>
        /// The extended webview client instantiation.
        /// </summary>
        private ExtendedWebViewClient webviewClient;

        /// <summary>
        /// The extended chrome client instnatiation.
        /// </summary>
        private ExtendedChromeClient webChromeClient;

        /// <summary>
        /// The Navigator instance.
        /// </summary>
        private Navigator uiNavigator;

        /// <summary>
        /// The resultCallbackvalue instance.
        /// </summary>
        private Action<int, Result, Intent> resultCallbackvalue;
        
        /// <summary>
        /// Occurs when a response is received.
        /// </summary>
        public event EventHandler<RFIDResponseEventArgs> OnResponseReceived;

        /// <summary>
        /// Handles the on back pressed.
        /// </summary>
        public override void OnBackPressed()
        {
            // Back presses go only to the navigator. The base method isn't called, so the activity
            // isn't finished here.
            this.uiNavigator.OnBackTriggered();
        }

        /// <summary>
        /// To perform action of start activity for particular intent.
        /// </summary>
        /// <param name="intent">The intent value.</param>
        /// <param name="requestCode">The request code.</param>
        /// <param name="resultCallback">The result callback.</param>
        public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
        {
            try
            {
                this.resultCallbackvalue = resultCallback;
                this.StartActivityForResult(intent, requestCode);
            }
            catch (ActivityNotFoundException ex)
            {
                // A missing target activity shows a message only for request code 2. For other
                // codes the exception is swallowed.
                if (requestCode == 2)
                {
                    App.Current.SecurityService.CameraNotFoundMessageDisplay();
                }
            }
        }

        /// <summary>
        /// RFIDs the permission not available.
        /// </summary>
        public void PermissionNotAvailable()
        {
            App.Current.SecurityService.PromptPermissionNotAvailable();
        }

        /// <summary>
        /// Cameras the permission not available.
        /// </summary>
        public void CameraPermissionNotAvailable()
        {
            App.Current.SecurityService.CameraPermissionNotAvailable();
        }

        /// <summary>
        /// Gallery permission not available.
        /// </summary>
        public void GalleryPermissionNotAvailable()
        {
            App.Current.SecurityService.GalleryPermissionNotAvailable();
        }

        /// <summary>
        /// Checks the camera permissions.
        /// </summary>
        /// <returns>The Camera permission.</returns>
        public bool CheckCameraPermission()
        {
            return this.CheckPermissions(new string[] { Manifest.Permission.Camera });
        }

        /// <summary>
        /// Checks the location permissions.
        /// </summary>
        /// <returns>The location permission.</returns>
        public bool CheckLocationPermission()
        {
            // Location counts as granted only when both coarse and fine location are granted.
            return this.CheckPermissions(new string[] { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation });
        }

        /// <summary>
        /// Checks the storage permissions.
        /// </summary>
        /// <returns>Check the storage permission.</returns>
        public bool CheckStoragePermission()
        {
            // Storage counts as granted only when both read and write external storage are
            // granted.
            return this.CheckPermissions(new string[] { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage });
        }

        /// <summary>
        /// Handles the request permission result.
        /// </summary>
        /// <param name="requestCode">The request code.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="grantResults">The grant results.</param>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Results are forwarded to Xamarin.Essentials so its own pending permission requests
            // complete. The request made below with code 1 also arrives here.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Method to perform onCreate and Start WorkTasks App
        /// </summary>
        /// <param name="savedInstanceState">
        /// The bundle.
        /// </param>
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            if (!App.Current.Initialized)
            {
                // This blocks the UI thread until initialization finishes, because the
                // SecurityService and the other App.Current services used below must exist first.
                App.Current.InitializeAsync(string.Empty, System.Threading.CancellationToken.None).Wait();
            }

            // When the screen rotates or when the app is going to background then the activity will be destroyed.
            // Hence, the app initialized variable will be false when the activity is launched again.
            // Based on the callback description below, calling this onCreate will recreate the array from scratch.
            // https://stackoverflow.com/questions/14738344/how-should-i-restore-app-screen-layout-after-rotation-change
            // Therefore, initialize the application cache as there will be no existing data.
            if (savedInstanceState != null)
            {
                App.Current.SecurityService.InitializeApplicationCache();
            }

            base.OnCreate(savedInstanceState);

            // Xamarin.Essentials must be initialized with this activity before permission results
            // and OnResume are forwarded to it.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            // Each handler is removed before it is added, so this instance attaches it at most
            // once even if OnCreate runs again. Removing a handler that isn't attached does
            // nothing.
            AppDomain.CurrentDomain.UnhandledException -= this.CurrentDomain_UnhandledException;
            AndroidEnvironment.UnhandledExceptionRaiser -= this.AndroidEnvironment_UnhandledExceptionRaiser;
            App.Current.AppExit -= this.OnAppExit;
            this.resultCallbacks.Clear();

            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;
            AndroidEnvironment.UnhandledExceptionRaiser += this.AndroidEnvironment_UnhandledExceptionRaiser;
            App.Current.AppExit += this.OnAppExit;

            this.SetContentView(Resource.Layout.main_layout);

            this.mainWebView = this.FindViewById<WebView>(Resource.Id.html_container);
            this.uiNavigator = Navigator.CreateInstance(this, this.mainWebView);
            // Page script reaches the navigator as the global "MainController". DisposeResources
            // removes the interface by the same name, so both names must change together. It is
            // added before LoadUrl so the first page load already sees it.
            this.mainWebView.AddJavascriptInterface(this.uiNavigator, "MainController");

            if (this.IsPlayServicesAvailable())
            {
                this.CreateNotificationChannel();
                this.SubscribeToTopic();
            }

            // The settings and clients are applied before AppPath is loaded, so the first load
            // already uses them.
            this.SetupWebView();
            this.mainWebView.LoadUrl(AppPath);

            this.InitializeOnCreate();
            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            // Subscribe to clear cache event raised from application
            App.Current.SecurityService.ClearCache += this.ClearCacheData;
        }

        /// <summary>
        /// Called when [start].
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            this.RequestCameraAndStoragePermission();

            // Instantiate persistence provider.
            IPersistenceProvider persistenceProvider = App.Current.SecurityService.PersistenceProvider;

            // If app is configured with MAM / Google managed configuration, then MAM configured values will be overridden with setting in persistence provider.
            RestrictionsManager manager = (RestrictionsManager)this.GetSystemService(Context.RestrictionsService);
            // ApplicationRestrictions is an empty bundle when no managed configuration is pushed
            // to the device, which is what the IsEmpty check relies on.
            Bundle withSelectableConfigs = manager.ApplicationRestrictions;

            // Persistence provider will be configured only if MAM values isn't available.
            if (string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_IsConfigurationFromManagedSource")))
            {
                // The block above runs only while the marker key
                // WorkTasks_IsConfigurationFromManagedSource is empty. Once it holds "True" or
                // "False", later starts skip the whole block, so managed values are copied only
                // once for as long as that key stays set.
                if (!withSelectableConfigs.IsEmpty)
                {
                    // Each key present in the bundle is written as a working value and, for most
                    // keys, also as a FromManagedSource copy. Keys missing from the bundle leave
                    // their stored values untouched.
                    if (withSelectableConfigs.ContainsKey("ServerPath"))
                    {
                        // URL TO SYNC THE DATA WITH - SYNC HANDLER
                        persistenceProvider.SetValue("WorkTasks_ServerPathFromManagedSource", withSelectableConfigs.GetString("ServerPath"));
                    }

                    if (withSelectableConfigs.ContainsKey("UserName"))
                    {
                        // USER NAME USED DURING DATA SYNC WITH SYNC HANDLER
                        persistenceProvider.SetValue("WorkTasks_UserName", withSelectableConfigs.GetString("UserName"));
                        persistenceProvider.SetValue("WorkTasks_UserNameFromManagedSource", withSelectableConfigs.GetString("UserName"));
                    }

                    if (withSelectableConfigs.ContainsKey("Repository"))
                    {
                        // SELECTED REPOSITORY POINT OF THE SAP APP
                        persistenceProvider.SetValue("WorkTasks_Repository", withSelectableConfigs.GetString("Repository"));
                    }

                    if (withSelectableConfigs.ContainsKey("Provider"))
                    {
                        // SELECTED PROVIDER POINT OF THE SAP APP
                        persistenceProvider.SetValue("WorkTasks_Provider", withSelectableConfigs.GetString("Provider"));
                    }

                    if (withSelectableConfigs.ContainsKey("ShowInboxInGroups"))
                    {

                        // FILTER INBOX TASKS UNDER GROUPS
                        persistenceProvider.SetValue("WorkTasks_ShowInboxInGroups", withSelectableConfigs.GetBoolean("ShowInboxInGroups").ToString());
                        // Booleans are stored as the strings "True" or "False" from bool.ToString,
                        // and integers as decimal text, for example 20 becomes "20".
                        persistenceProvider.SetValue("WorkTasks_ShowInboxInGroupsFromManagedSource", withSelectableConfigs.GetBoolean("ShowInboxInGroups").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("ItemsToSyncForLookupAndDataGrid"))
                    {
                        // NUMBER OF LOOKUP ITEMS TO SYNC
                        persistenceProvider.SetValue("WorkTasks_ItemsToSyncForLookupAndDataGrid", withSelectableConfigs.GetInt("ItemsToSyncForLookupAndDataGrid").ToString());

                        // FROM MANAGED CONFIG
                        persistenceProvider.SetValue("WorkTasks_ItemsToSyncForLookupAndDataGridFromManagedSource", withSelectableConfigs.GetInt("ItemsToSyncForLookupAndDataGrid").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("BatteryThresholdValueForSync"))
                    {
                        persistenceProvider.SetValue("WorkTasks_BatteryThresholdValueForSync", withSelectableConfigs.GetInt("BatteryThresholdValueForSync").ToString());

                        // FROM MANAGED CONFIG
                        persistenceProvider.SetValue("WorkTasks_BatteryThresholdValueForSyncFromManagedSource", withSelectableConfigs.GetInt("BatteryThresholdValueForSync").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("MemoryThresholdValueForSync"))
                    {

                        // MEMORY THRESHOLD
                        persistenceProvider.SetValue("WorkTasks_MemoryThresholdValueForSync", withSelectableConfigs.GetInt("MemoryThresholdValueForSync").ToString());

                        // FROM MANAGED CONFIG
                        persistenceProvider.SetValue("WorkTasks_MemoryThresholdValueForSyncFromManagedSource", withSelectableConfigs.GetInt("MemoryThresholdValueForSync").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("SaveAsDraft"))
                    {
                        // ENABLE OR DISABLE SAVE AS DRAFT
                        persistenceProvider.SetValue("WorkTasks_IsSaveAsDraftEnabled", withSelectableConfigs.GetBoolean("SaveAsDraft").ToString());
                        persistenceProvider.SetValue("WorkTasks_IsSaveAsDraftsEnabledFromManagedSource", withSelectableConfigs.GetBoolean("SaveAsDraft").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("SentItems"))
                    {
                        // ENABLE OR DISABLE SENT ITEMS
                        persistenceProvider.SetValue("WorkTasks_IsSentItemsEnabled", withSelectableConfigs.GetBoolean("SentItems").ToString());
                        persistenceProvider.SetValue("WorkTasks_IsSentItemsEnabledFromManagedSource", withSelectableConfigs.GetBoolean("SentItems").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("SyncAllWorkItems"))
                    {
                        persistenceProvider.SetValue("WorkTasks_SyncAllWorkItems", withSelectableConfigs.GetBoolean("SyncAllWorkItems").ToString());
                        persistenceProvider.SetValue("WorkTasks_SyncAllWorkItemsFromManagedSource", withSelectableConfigs.GetBoolean("SyncAllWorkItems").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("WorkItemsToSync"))
                    {
                        persistenceProvider.SetValue("WorkTasks_WorkItemsToSync", withSelectableConfigs.GetBoolean("WorkItemsToSync").ToString());
                        persistenceProvider.SetValue("WorkTasks_WorkItemsToSyncFromManagedSource", withSelectableConfigs.GetBoolean("WorkItemsToSync").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("OfflineSupport"))
                    {
                        // ENABLE OR DISABLE OFFLINE SUPPORT
                        persistenceProvider.SetValue("WorkTasks_IsOfflineSupportEnabled", withSelectableConfigs.GetBoolean("OfflineSupport").ToString());
                        persistenceProvider.SetValue("WorkTasks_IsOfflineSupportEnabledFromManagedSource", withSelectableConfigs.GetBoolean("OfflineSupport").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("FillFormLabel"))
                    {
                        // FILL FORM BUTTON TEXT
                        persistenceProvider.SetValue("WorkTasks_FillFormLabel", withSelectableConfigs.GetString("FillFormLabel"));
                        persistenceProvider.SetValue("WorkTasks_FillFormLabelFromManagedSource", withSelectableConfigs.GetString("FillFormLabel"));
                    }

                    if (withSelectableConfigs.ContainsKey("SaveSettings"))
                    {
                        // ENABLE OR DISABLE SAVE SETTINGS
                        persistenceProvider.SetValue("WorkTasks_SaveSettings", withSelectableConfigs.GetBoolean("SaveSettings").ToString());
                        persistenceProvider.SetValue("WorkTasks_IsSaveSettingsEnabledFromManagedSource", withSelectableConfigs.GetBoolean("SaveSettings").ToString());
                    }

                    if (withSelectableConfigs.ContainsKey("EnableQueue"))
                    {
                        // ENABLE OR DISABLE MULTIPLE TASK PROCESSING
                        persistenceProvider.SetValue("WorkTasks_IsQueueEnabled", withSelectableConfigs.GetBoolean("EnableQueue").ToString());
                        persistenceProvider.SetValue("WorkTasks_QueueEnabledFromManagedSource", withSelectableConfigs.GetBoolean("EnableQueue").ToString());
                    }

                    // Offline attachments are forced to "False" only when OfflineSupport is
                    // present and false. If OfflineSupport is absent or true,
                    // EnableOfflineAttachment is copied as given. For example,
                    // OfflineSupport=false with EnableOfflineAttachment=true stores "False" in
                    // both keys.
                    if (withSelectableConfigs.ContainsKey("EnableOfflineAttachment"))
                    {
                        // ENABLE OR DISABLE OFFLINE ATTACHMENT SUPPORT

                        // If the Offline Support is disable, disable the Offline Attachment Process
                        if ((withSelectableConfigs.ContainsKey("OfflineSupport") && (!withSelectableConfigs.GetBoolean("OfflineSupport"))))
                        {
                            persistenceProvider.SetValue("WorkTasks_IsOfflineAttachmentSupportEnabled", "False");
                            persistenceProvider.SetValue("WorkTasks_IsOfflineAttachmentSupportEnabledFromManagedSource", "False");
                        }
                        else
                        {
                            persistenceProvider.SetValue("WorkTasks_IsOfflineAttachmentSupportEnabled", withSelectableConfigs.GetBoolean("EnableOfflineAttachment").ToString());
                            persistenceProvider.SetValue("WorkTasks_IsOfflineAttachmentSupportEnabledFromManagedSource", withSelectableConfigs.GetBoolean("EnableOfflineAttachment").ToString());
                        }
                    }

                    // The marker is written only after every value above, and the return skips the
                    // "False" write below.
                    persistenceProvider.SetValue("WorkTasks_IsConfigurationFromManagedSource", "True");

                    return;
                }

                // Reached only when the bundle is empty. Writing "False" still fills the marker,
                // so later starts don't check the restrictions again.
                persistenceProvider.SetValue("WorkTasks_IsConfigurationFromManagedSource", "False");
            }
        }

        /// <summary>
        /// Activity Restarted.
        /// </summary>
        protected override void OnRestart()
        {
            base.OnRestart();
            this.RequestCameraAndStoragePermission();
        }

        /// <summary>
        /// Handle the new intent.
        /// </summary>
        /// <param name="intent">The intent.</param>
        protected override void OnNewIntent(Intent intent)
        {
            // With SingleTask launch mode, new intents such as NFC tag dispatches reach this
            // existing instance here instead of starting a new one.
            base.OnNewIntent(intent);
            this.HandleTag(intent);

            // The tag is handed to listeners before Recreate, which rebuilds the activity through
            // OnDestroy and OnCreate.
            if (App.Current.ActivityResetRequired)
            {
                this.Recreate();
            }
        }

        /// <summary>
        /// When the activity resume called.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            App.Current.SecurityService.Resume();

            this.RequestCameraAndStoragePermission();
            Xamarin.Essentials.Platform.OnResume();
        }

        /// <summary>
        /// Called when [destroy].
        /// </summary>
        protected override void OnDestroy()
        {
            // App state is torn down together with the activity. OnCreate initializes it again
            // whenever Initialized is false.
            base.OnDestroy();
            this.DisposeResources();
            App.Current.Uninitialize();

            System.GC.Collect();
        }

        /// <summary>
        /// Handles the on activity result.
        /// </summary>
        /// <param name="requestCode">The request code.</param>
        /// <param name="resultCode">The result code.</param>
        /// <param name="data">The data.</param>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only one pending callback is held, and it runs whatever the request code is.
            // Starting a second activity before the first returns replaces it. It is cleared after
            // one call so later results can't reach it.
            if (this.resultCallbackvalue != null)
            {
                this.resultCallbackvalue(requestCode, resultCode, data);
                this.resultCallbackvalue = null;
            }
        }

        /// <summary>
        /// Starts RFID Reader and QR Code Scanner on Activity Create
        /// </summary>
        private void InitializeOnCreate()
        {
            // RFID READER STARTS READING TAGS
            App.Current.RFIDReader.MainActivity = this;

            // QR Code Scanner Start Processing
            App.Current.QRCodeScanner.MainActivity = this;
        }

        /// <summary>
        /// To check firebase permission is allowed or not.
        /// </summary>
        /// <returns>The value for firebase permission.</returns>
        private bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            // A user-resolvable error also counts as available, so the channel and topic are set
            // up even when Play Services still needs updating or enabling.
            return resultCode == ConnectionResult.Success || GoogleApiAvailability.Instance.IsUserResolvableError(resultCode);
        }

        /// <summary>
        /// To subscribe the firebase to particular topic.
        /// </summary>
        private void SubscribeToTopic()
        {
            // global is the topic provided.
            FirebaseMessaging.Instance.SubscribeToTopic("global");
        }

        /// <summary>
        /// Creates the notification channel.
        /// </summary>
        private void CreateNotificationChannel()
        {
            // If the OS is below Oreo then exit the method.
            if ((int)Build.VERSION.SdkInt < 26)
            {
                // Notification channels exist only from API level 26, so older versions skip
                // channel creation.
                return;
            }

            // The value should be same as notificationChannelId value used while subscribing to the notification service.
            NotificationChannel channel = new NotificationChannel("worktaskspro_notification_channel", "GCM Notifications", NotificationImportance.Default)
            {
                Description = "Cloud Messages appear in this channel"
            };

            NotificationManager notificationManager = (NotificationManager)this.GetSystemService(Context.NotificationService);
            // Creating a channel with an ID that already exists doesn't add a second one, so this
            // can run on every OnCreate.
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Method that triggered when java so raises some un handled exception.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
        }

        /// <summary>
        /// Current DomainUn handled Exception triggered when CS part raises un handled exceptions.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Dispose the existing resources.
        /// </summary>
        private void DisposeResources()
        {
            if (this.webChromeClient != null)
            {
                this.webChromeClient.Dispose();
                this.webChromeClient = null;
            }

            if (this.mainWebView != null)
            {
                // The interface is removed under the name it was added with in OnCreate, before
                // the view is disposed.
                this.mainWebView.RemoveJavascriptInterface("MainController");
                this.mainWebView.Dispose();
                this.mainWebView = null;
            }

            if (this.uiNavigator != null)
            {
                this.uiNavigator.Dispose();
                this.uiNavigator = null;
            }

            if (this.resultCallbacks != null)
            {
                this.resultCallbacks.Clear();
            }
        }

        private void OnAppExit(object sender, System.EventArgs e)
        {
            // AppExit finishes only this activity. OnCreate detaches and reattaches this handler.
            this.Finish();
        }

        /// <summary>
        /// Method to setup web view
        /// </summary>
        private void SetupWebView()
        {
            this.webviewClient = new ExtendedWebViewClient(this);
            this.mainWebView.ScrollBarStyle = ScrollbarStyles.OutsideOverlay;
            this.mainWebView.ScrollbarFadingEnabled = true;
            this.mainWebView.Settings.AllowFileAccessFromFileURLs = true;
            this.mainWebView.Settings.AllowUniversalAccessFromFileURLs = false;
            this.mainWebView.Settings.DatabaseEnabled = true;
            this.mainWebView.Settings.DomStorageEnabled = true;
            this.mainWebView.Settings.JavaScriptEnabled = true;
            this.mainWebView.Settings.LoadWithOverviewMode = true;
            this.mainWebView.Settings.SetAppCacheEnabled(true);
            this.mainWebView.Settings.UseWideViewPort = true;
            // Loads never use the WebView HTTP cache, even though the application cache is enabled
            // above.
            this.mainWebView.Settings.CacheMode = CacheModes.NoCache;
            this.mainWebView.Settings.SetGeolocationEnabled(true);
            this.mainWebView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
            this.mainWebView.SetWebChromeClient(new ExtendedChromeClient(this));
            this.mainWebView.SetWebViewClient(this.webviewClient);
        }

        /// <summary>
        /// Handles the tag activity.
        /// </summary>
        /// <param name="intent">The intent.</param>
        private void HandleTag(Intent intent)
        {
            // Nothing is raised without an intent or a subscriber. An NDEF text/plain intent
            // raises one event per record with its decoded text. NDEF intents with other MIME
            // types raise TagFound without text, and any other action raises TagFound with an
            // empty string.
            if ((intent != null) && (this.OnResponseReceived != null))
            {
                // If not empty, the RFID TAG has been scanned
                if (NfcAdapter.ActionNdefDiscovered.Equals(intent.Action))
                {
                    if ("text/plain".Equals(intent.Type))
                    {
                        IParcelable[] messages = intent.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages);
                        // An NDEF intent without the messages extra raises no event.
                        if (messages != null)
                        {
                            NdefMessage[] ndefMessages = new NdefMessage[messages.Length];
                            for (int i = 0; i < messages.Length; i++)
                            {
                                ndefMessages[i] = (NdefMessage)messages[i];
                                NdefRecord[] records = ndefMessages[i].GetRecords();
                                foreach (NdefRecord record in records)
                                {
                                    // The payload is an NDEF Text record: byte 0 is a status byte
                                    // whose low six bits, kept by the mask with 63, give the
                                    // language code length, and the language code follows it. The
                                    // text starts after both. For example, status byte 0x02 with
                                    // language code "en" in a 10-byte payload gives a start of 3
                                    // and a length of 7.
                                    byte[] payload = record.GetPayload();

                                    // Get the Language Code length (an empty payload has no text)
                                    int languageCodeLength = payload.Length == 0 ? 0 : payload[0] & 63;

                                    // Get the text after the Language Code
                                    string text = this.ByteArrayToString(payload, languageCodeLength + 1, payload.Length - languageCodeLength - 1);

                                    // A message with several records raises several TagFound
                                    // events, in record order.
                                    this.OnResponseReceived(this, new RFIDResponseEventArgs(RFIDResponseEventType.TagFound, text));
                                }
                            }
                        }
                    }
                    else
                    {
                        this.OnResponseReceived(this, new RFIDResponseEventArgs(RFIDResponseEventType.TagFound));
                    }
                }
                else
                {
                    // Intents that are not NDEF discoveries, such as a relaunch of this SingleTask
                    // activity, still raise TagFound.
                    this.OnResponseReceived(this, new RFIDResponseEventArgs(RFIDResponseEventType.TagFound, string.Empty));
                }
            }
        }

        /// <summary>
        /// To convert byte array to string value.
        /// </summary>
        /// <param name="byteArray">The byte array value.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="length">The length.</param>
        /// <returns>The Returns the value of the string.</returns>
        private string ByteArrayToString(byte[] byteArray, int startIndex, int length)
        {
            // Check If Byte Array Is Not Null and the range lies within it. For example, a 3-byte
            // payload whose status byte claims a 5-byte language code gives a length of -3.
            if (byteArray == null || length < 0)
            {
                return string.Empty;
            }

            return Encoding.UTF8.GetString(byteArray, startIndex, length);
        }

        /// <summary>
        /// To perform check permissions validation.
        /// </summary>
        /// <param name="permissions">The permissions list.</param>
        /// <returns>The Returns the isPermissionAvailable value.</returns>
        private bool CheckPermissions(string[] permissions)
        {
            // The result is true only when every listed permission is granted. A null or empty
            // list returns false, and the loop stops at the first denial. For example, camera
            // granted with storage denied gives false.
            bool isPermissionAvailable = false;

            if ((permissions != null) && (permissions.Length > 0))
            {
                foreach (var permission in permissions)
                {
                    if (ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted)
                    {
                        isPermissionAvailable = true;
                    }
                    else
                    {
                        isPermissionAvailable = false;
                        break;
                    }
                }
            }

            return isPermissionAvailable;
        }

        /// <summary>
        /// Request camera, storage and location permission from controller
        /// </summary>
        private void RequestCameraAndStoragePermission()
        {
            try
            {
                // A request is made only when at least one permission group is missing and no
                // rationale is due for camera, read storage or fine location. This runs on every
                // start, restart and resume.
                if (!this.CheckCameraPermission() || !this.CheckStoragePermission() || !this.CheckLocationPermission())
                {
                    bool cameraRationale = this.ShouldShowRequestPermissionRationale(Manifest.Permission.Camera);
                    bool readExternalStorageRationale = this.ShouldShowRequestPermissionRationale(Manifest.Permission.ReadExternalStorage);
                    bool accessFineLocationRationale = this.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation);
                    if (!cameraRationale && !readExternalStorageRationale && !accessFineLocationRationale)
                    {
                        // Above conditions indicate that either the app has never asked for the permission or the user has denied permission with NEVER ASK AGAIN option. So request the permissions.
                        this.RequestPermissions(new string[] { Manifest.Permission.Camera, Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage, Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation }, 1);

                        // Pause while all the permissions are reported as granted.
                        while (this.CheckCameraPermission() && this.CheckStoragePermission() && this.CheckLocationPermission())
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
            }
            catch (System.Exception exceptionobj)
            {
               // It will come under device specific issue, hence will be ignored
            }
        }

        /// <summary>
        /// Triggers when the user select the clear cache from UI from the application menu
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments</param>
        private void ClearCacheData(object sender, System.EventArgs e)
        {
            // Clear off the cache contents
            Java.IO.File applicationCacheDirectory = new Java.IO.File(Android.App.Application.Context.ExternalCacheDir.AbsolutePath);

            if (applicationCacheDirectory.IsDirectory)
            {
                string[] cacheEntries = applicationCacheDirectory.List();
                // Only top-level entries are deleted. Java.IO.File.Delete doesn't remove a
                // subdirectory that still has content.
                for (var i = 0; i < cacheEntries.Length; i++)
                {
                    new Java.IO.File(applicationCacheDirectory, cacheEntries[i]).Delete();
                }
            }

            // Clear off the QR Code Image folder.
            Java.IO.File qrCodeImageFolder = new Java.IO.File(Android.App.Application.Context.GetExternalFilesDir(Android.OS.Environment.DirectoryPictures).ToString());

            // The same top-level delete is applied to the pictures folder under the external files
            // directory.
            if (qrCodeImageFolder.IsDirectory)
            {
                string[] imageFiles = qrCodeImageFolder.List();
                for (var i = 0; i < imageFiles.Length; i++)
                {
                    new Java.IO.File(qrCodeImageFolder, imageFiles[i]).Delete();
                }
            }
        }
    }
}
