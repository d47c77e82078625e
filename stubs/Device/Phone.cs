// Stand-in for the phone: the installed app's data folder, its launcher, the other apps on the phone
// (browser, scanner, camera, file picker), the permission dialog, the NFC reader, push delivery and
// registration token, position, battery, an administrator's app restrictions and the back key; it
// prints what the app does and runs the typed commands.
namespace QuasaBex.WorkTasks.Stubs.Device
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using Android.App;
    using Android.Content;
    using Android.Nfc;
    using Android.Provider;
    using IParcelable = Android.OS.IParcelable;
    using Firebase.Iid;
    using Firebase.Messaging;
    using Plugin.Battery;
    using Plugin.Battery.Abstractions;
    using Plugin.Geolocator;
    using Plugin.Geolocator.Abstractions;
    using QuasaBex.WorkTasks.BindingDataTypes;

    /// <summary>
    /// The phone running the app.
    /// </summary>
    internal sealed class Phone
    {
        /// <summary>The scanner app's action and result extra (a barcode scanner is installed on this phone).</summary>
        private const string ScanAction = "com.google.zxing.client.android.SCAN";
        /// <summary>
        /// The scan command returns its typed text in the result intent under this extra.
        /// </summary>
        private const string ScanResultExtra = "SCAN_RESULT";

        /// <summary>How long the app must be quiet before the next typed line runs, and the longest wait.</summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Settle stops waiting after this long even if output keeps coming, so a steady stream of
        /// prints cannot hold the console forever.
        /// </summary>
        private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The help command prints this. Each line matches a case of the switch in Run.
        /// </summary>
        private static readonly string Help = string.Join(Environment.NewLine, new[]
        {
            "state                   the state the page shows",
            "list                    bindables of the current view model, with values",
            "get NAME                value of a bindable",
            "set NAME VALUE          set a bindable (true/false, number, text)",
            "invoke NAME [ARG]       call a bindable method (ARG \"\": the empty text)",
            "items NAME              items of a list bindable",
            "back                    the back key",
            "nfc TEXT                hold an NFC tag with this text to the phone",
            "scan [TEXT]             the scanner/camera app returns TEXT (no TEXT: cancelled)",
            "permission grant|deny   allow or deny the app's permissions (and the next dialogs)",
            "push MESSAGE            a push notification arrives",
            "open URL                the page navigates to URL (the app's web view client decides first)",
            "file [TYPE] [capture]   tap the page's <input type=file> (accept TYPE, capture: camera only)",
            "pick [PATH...]          the file picker returns these files, the camera takes PATH (none: cancelled)",
            "position LAT LON|off    the phone is at latitude LAT, longitude LON; off: location off",
            "battery N [charging]    the battery is N % charged (charging: on the charger)",
            "quit                    close the app",
        });

        /// <summary>
        /// Events arrive on whichever thread raises them, and the input loop also prints. The lock
        /// keeps their Console lines from interleaving.
        /// </summary>
        private readonly object consoleLock = new object();
        /// <summary>
        /// Set when AllActivitiesFinished fires. Start, Settle and Quit check it or wait on it.
        /// </summary>
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Manifest manifest;
        private readonly Page page;
        /// <summary>
        /// Holds the clock ticks of the last print or command. It is read and written with
        /// Interlocked because Print runs on other threads. Settle measures quiet from it.
        /// </summary>
        private long lastEvent;
        /// <summary>
        /// The path an image-capture intent asked the camera to write to. It is set when that
        /// intent waits for a result, cleared by scan, and taken once by pick.
        /// </summary>
        private string cameraOutput;

        /// <summary>Installs the app in the data folder, with the app restrictions an administrator set in a JSON file (or none).</summary>
        public Phone(string dataFolder, string restrictions)
        {
            // The folder is created if it is missing and becomes the app's data folder. Files kept
            // there, such as the push token, carry over to later runs that use the same folder.
            Directory.CreateDirectory(dataFolder);
            Application.DataDirectory = dataFolder;
            // The manifest is read from Properties/AndroidManifest.xml next to the running
            // program. The classes it names are looked up in the assembly that holds App.
            this.manifest = new Manifest(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml"), typeof(QuasaBex.WorkTasks.Droid.App).Assembly);
            this.page = new Page(this.Print);
            var configuration = RestrictionsManager.ManagedConfiguration;
            // Each top-level property of the JSON object becomes one managed configuration entry.
            // For example, {"Mode": "a", "Limit": 5, "Debug": true} gives PutString, PutInt and
            // PutBoolean calls.
            foreach (JsonProperty setting in restrictions == null ? Enumerable.Empty<JsonProperty>() : JsonDocument.Parse(File.ReadAllText(restrictions)).RootElement.EnumerateObject())
            {
                // Strings and numbers keep their kind. Any other value is read as a boolean, so
                // null, object or array values make GetBoolean throw. GetInt32 also throws for a
                // number that is not a whole int, such as 1.5.
                if (setting.Value.ValueKind == JsonValueKind.String)
                {
                    configuration.PutString(setting.Name, setting.Value.GetString());
                }
                else if (setting.Value.ValueKind == JsonValueKind.Number)
                {
                    configuration.PutInt(setting.Name, setting.Value.GetInt32());
                }
                else
                {
                    configuration.PutBoolean(setting.Name, setting.Value.GetBoolean());
                }
            }
        }

        public bool Closed => this.closed.IsSet;

        /// <summary>Starts the launcher activity and waits until the page shows its first state.</summary>
        public bool Start()
        {
            // Handlers are attached before ActivityHost.Start. This way the first script, page
            // load and permission dialog are already printed and passed to the page.
            ActivityHost.ScriptEvaluated += (view, script, callback) =>
            {
                this.Print("[page] " + script);
                this.page.OnScript(script);
            };
            ActivityHost.PageLoaded += (view, url, loaded) =>
            {
                this.Print(loaded ? "[page] loaded " + url : "[page] could not load " + url);
                this.page.OnLoaded(view, url, loaded);
            };
            ActivityHost.ExternalActivityStarted += intent => this.Print("[phone] another app opens " + intent);
            ActivityHost.ActivityForResultStarted += (intent, requestCode) =>
            {
                // Only an image-capture intent leaves an output path here, so that a later pick
                // can copy the picture into it. Any other intent for a result clears the path.
                this.cameraOutput = intent.Action == MediaStore.ActionImageCapture ? (intent.GetParcelableExtra(MediaStore.ExtraOutput) as Android.Net.Uri)?.Path : null;
                this.Print("[phone] " + intent + " waits for its result (type: scan [TEXT] or pick [PATH...])");
            };
            // No one answers the dialog interactively. The answer comes from
            // PermissionRequestAnswer, which starts as Allow below and is changed by the
            // permission command.
            ActivityHost.PermissionsRequested += permissions => this.Print("[phone] permission dialog: " + string.Join(", ", permissions) + " answered " + (ActivityHost.PermissionRequestAnswer ? "Allow" : "Deny"));
            ActivityHost.UnhandledException += exception => this.Print("[phone] the app crashed: " + exception.Message);
            ActivityHost.AllActivitiesFinished += () =>
            {
                this.Print("[phone] the app closed");
                this.closed.Set();
            };

            // Adding the scan action to ResolvableActions is what makes a scan intent find an app.
            ActivityHost.ResolvableActions.Add(ScanAction);
            ActivityHost.PermissionRequestAnswer = true;
            this.Print("[phone] data folder " + Application.DataDirectory);
            this.Print("[phone] app restrictions " + RestrictionsManager.ManagedConfiguration);
            this.Print("[phone] starting " + this.manifest.Package + "/" + this.manifest.LauncherActivity.FullName);
            ActivityHost.Start();
            ActivityHost.Launch(this.manifest.LauncherActivity);

            // This waits up to two minutes for the first bind or for the app to close, whichever
            // comes first. Bound, checked below, decides whether setup continues.
            WaitHandle.WaitAny(new[] { this.page.Bound.WaitHandle, this.closed.WaitHandle }, TimeSpan.FromMinutes(2));
            this.Settle();
            // If the wait timed out without a bind and the app is still open, Start still returns
            // true, but no token is handed out.
            if (this.page.Bound.IsSet)
            {
                // As Firebase does on a first start: a registration token for this installation, kept in its data folder.
                string tokenFile = Path.Combine(Application.DataDirectory, "firebase_token");
                // A token is created and sent to the IdService only when this data folder has
                // none. Later starts reuse the saved one.
                if (!File.Exists(tokenFile))
                {
                    string token = Guid.NewGuid().ToString("N");
                    File.WriteAllText(tokenFile, token);
                    this.Print("[phone] push registration token " + token + " for " + this.manifest.IdService.Name);
                    // Wait blocks until the service has handled the refresh, before the token is
                    // published below.
                    ActivityHost.RefreshToken(this.manifest.IdService, token).Wait();
                }

                // Whether the token is new or reused, the saved file's content is what
                // FirebaseInstanceId reports.
                FirebaseInstanceId.Instance.Token = File.ReadAllText(tokenFile);
                this.Print("[phone] ready; type help for the commands");
            }

            return !this.Closed;
        }

        /// <summary>Runs a typed line; false to stop.</summary>
        public bool Run(string line)
        {
            // An empty line does nothing and skips the settle wait.
            if (line.Length == 0)
            {
                return true;
            }

            // The line splits into the command and everything after it, so text for nfc, push or
            // invoke keeps its inner spaces.
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1] : string.Empty;
            try
            {
                switch (words[0])
                {
                    case "help":
                        this.Print(Help);
                        break;
                    case "state":
                        this.Print(this.page.State ?? "(none)");
                        break;
                    case "list":
                        // The view model is read on the page thread, as script would read it.
                        // Methods show as Name(). A property whose getter throws shows its
                        // exception type instead of failing the whole list.
                        this.Print(this.page.Send(() => string.Join(Environment.NewLine, Page.Bindables(this.ViewModel()).Select(b => Page.IsMethod(b) ? b.Name + "()" : b.Name + " = " + this.ReadSafely(b)))));
                        break;
                    case "get":
                    case "items":
                        // get and items share one path. Read chooses the getter from the
                        // bindable's data type, so items on a non-list prints its plain value.
                        this.Print(this.page.Send(() => Page.Read(this.ViewModel(), this.Bindable(rest))));
                        break;
                    case "set":
                        string[] nameValue = rest.Split(' ', 2);
                        this.page.Send(() =>
                        {
                            // A set without a value writes the empty text. A parse failure, such
                            // as bool.Parse on "maybe", comes back from Send as a PageException
                            // and is printed below. The return of 0 exists only to satisfy Send's
                            // Func.
                            Page.Write(this.ViewModel(), this.Bindable(nameValue[0]), nameValue.Length > 1 ? nameValue[1] : string.Empty);
                            return 0;
                        });
                        break;
                    case "invoke":
                        string[] nameArgument = rest.Split(' ', 2);
                        // A two-character "" stands for an empty argument, because a bare name
                        // means no argument at all. For example, invoke NAME "" calls
                        // InvokeMethod(NAME, ""). A null result prints nothing.
                        string result = this.page.Send(() => nameArgument.Length > 1 ? this.ViewModel().InvokeMethod(nameArgument[0], nameArgument[1] == "\"\"" ? string.Empty : nameArgument[1]) : this.ViewModel().InvokeMethod(nameArgument[0]));
                        if (result != null)
                        {
                            this.Print(result);
                        }

                        break;
                    case "back":
                        ActivityHost.PressBack();
                        break;
                    case "nfc":
                        // The text becomes a single NDEF text record in language en. It reaches
                        // the app as an NDEF_DISCOVERED intent of type text/plain, as a touched
                        // tag would.
                        var tag = new NdefMessage(new[] { NdefRecord.CreateTextRecord("en", rest) });
                        ActivityHost.DeliverNewIntent(new Intent(NfcAdapter.ActionNdefDiscovered).SetType("text/plain").PutExtra(NfcAdapter.ExtraNdefMessages, new IParcelable[] { tag }));
                        break;
                    case "scan":
                        this.cameraOutput = null;
                        // With text, the waiting activity gets Ok and the text under SCAN_RESULT.
                        // Without text, it gets Canceled and no data. cameraOutput is cleared so
                        // that a following pick is not treated as a camera shot.
                        ActivityHost.DeliverActivityResult(rest.Length > 0 ? Result.Ok : Result.Canceled, rest.Length > 0 ? new Intent().PutExtra(ScanResultExtra, rest) : null);
                        break;
                    case "permission":
                        // Any word other than grant or deny raises an ArgumentException, which the
                        // catch below prints.
                        bool allow = rest == "grant" ? true : rest == "deny" ? false : throw new ArgumentException("permission grant|deny");
                        ActivityHost.PermissionRequestAnswer = allow;
                        // Besides setting the answer for later dialogs, every permission the
                        // manifest requests is granted or revoked at once.
                        foreach (string permission in this.manifest.Permissions)
                        {
                            ActivityHost.SetPermission(permission, allow);
                        }

                        break;
                    case "push":
                        // The text goes in both as the data entry under message and as the second
                        // constructor argument. Wait blocks until the messaging service has
                        // handled it.
                        ActivityHost.DeliverPushMessage(this.manifest.MessagingService, new RemoteMessage(new Dictionary<string, string> { ["message"] = rest }, rest)).Wait();
                        break;
                    case "open":
                        Android.Webkit.WebView view = ActivityHost.CurrentWebView ?? throw new InvalidOperationException("no page is shown");
                        // Navigation runs on the UI thread, where the app's web view client gets
                        // the URL first.
                        ActivityHost.Invoke(() => view.Navigate(rest));
                        break;
                    case "file":
                        string[] input = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        Android.Webkit.WebView page = ActivityHost.CurrentWebView ?? throw new InvalidOperationException("no page is shown");
                        var chooser = new Android.Webkit.WebChromeClient.FileChooserParams(input.Where(word => word != "capture").ToArray(), input.Contains("capture"));
                        // A missing WebChromeClient, or one that returns false, counts as refused.
                        // Otherwise FileInput later prints what the app hands back.
                        ActivityHost.Invoke(() => this.Print("[page] file input " + (page.WebChromeClient != null && page.WebChromeClient.OnShowFileChooser(page, new FileInput(this.Print), chooser) ? "waits for files" : "refused")));
                        break;
                    case "pick":
                        Android.Net.Uri[] files = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(file => Android.Net.Uri.Parse("file://" + Path.GetFullPath(file))).ToArray();
                        // Exchange takes and clears the pending camera path in one step. Only the
                        // first pick after an image-capture intent can count as a camera shot.
                        string camera = Interlocked.Exchange(ref this.cameraOutput, null);
                        // When a camera is pending and at least one path is given, only the first
                        // file is used. It is copied over the output file and Ok is returned with
                        // no data.
                        if (camera != null && files.Length > 0)
                        {
                            // The camera writes its picture (this file) to the output file it was given, and returns no data.
                            Directory.CreateDirectory(Path.GetDirectoryName(camera));
                            File.Copy(files[0].Path, camera, true);
                            ActivityHost.DeliverActivityResult(Result.Ok, null);
                            break;
                        }

                        // No paths returns Canceled with null data, and one path goes in as the
                        // intent's data. With several, the first is the data and all of them, the
                        // first included, also go into ClipData. For example, pick a.jpg b.jpg
                        // gives data a.jpg and ClipData [a.jpg, b.jpg].
                        Intent picked = files.Length == 0 ? null : new Intent().SetData(files[0]);
                        if (files.Length > 1)
                        {
                            picked.ClipData = new ClipData("files", null, new ClipData.Item(files[0]));
                            files.Skip(1).ToList().ForEach(file => picked.ClipData.AddItem(new ClipData.Item(file)));
                        }

                        ActivityHost.DeliverActivityResult(files.Length > 0 ? Result.Ok : Result.Canceled, picked);
                        break;
                    case "position":
                        // The numbers are parsed with the invariant culture, so a decimal point is
                        // needed whatever the system locale. off clears the position, after which
                        // GetPositionAsync throws PositionUnavailable.
                        double[] at = rest == "off" ? null : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(number => double.Parse(number, CultureInfo.InvariantCulture)).ToArray();
                        // Anything other than exactly two numbers is rejected with an
                        // ArgumentException.
                        CrossGeolocator.DevicePosition = at == null ? null : at.Length == 2 ? new Position(at[0], at[1]) : throw new ArgumentException("position LAT LON|off");
                        break;
                    case "battery":
                        string[] battery = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // An empty rest raises ArgumentException and a non-number raises
                        // FormatException. Both are printed by the catch below.
                        CrossBattery.DeviceChargePercent = int.Parse(battery.FirstOrDefault() ?? throw new ArgumentException("battery N [charging]"), CultureInfo.InvariantCulture);
                        // The word charging anywhere after N means on the charger. Without it, the
                        // status is Discharging.
                        CrossBattery.DeviceStatus = battery.Contains("charging") ? BatteryStatus.Charging : BatteryStatus.Discharging;
                        break;
                    case "quit":
                        // false tells the caller to stop, and no settling is done.
                        return false;
                    default:
                        this.Print("unknown command; type help");
                        // An unknown command returns before Touch and Settle, so it does not wait.
                        return true;
                }
            }
            catch (Exception ex) when (ex is PageException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException)
            {
                // Only these exception kinds are printed, and the line still settles. Any other
                // exception leaves Run.
                this.Print("error: " + ex.Message);
            }

            // Touch restarts the quiet period, so Settle waits at least 500 ms after every
            // command, even one that printed nothing.
            this.Touch();
            this.Settle();
            return true;
        }

        /// <summary>Closes the app (finishing its activities) and stops the UI thread.</summary>
        public void Quit()
        {
            if (!this.Closed)
            {
                // Finishing the current activity on the UI thread is expected to raise
                // AllActivitiesFinished, which sets closed. The wait is capped at ten seconds, and
                // Stop runs either way.
                ActivityHost.Invoke(() => ActivityHost.CurrentActivity?.Finish());
                this.closed.Wait(TimeSpan.FromSeconds(10));
            }

            ActivityHost.Stop();
        }

        /// <summary>
        /// Bindable commands fail with an InvalidOperationException until the page has bound a view
        /// model. The catch in Run prints it.
        /// </summary>
        private BindingProxy ViewModel() => this.page.ViewModel ?? throw new InvalidOperationException("the page shows no view model");

        private (string Name, int MemberType, bool Nullable, int DataType) Bindable(string name)
        {
            var found = Page.Bindables(this.ViewModel()).Where(b => b.Name == name).ToList();
            // The first bindable whose name matches exactly, case included, is used. If none
            // matches, the error names the state the page shows.
            return found.Count > 0 ? found[0] : throw new ArgumentException("no bindable " + name + " on " + this.page.State);
        }

        private string ReadSafely((string Name, int MemberType, bool Nullable, int DataType) bindable)
        {
            try
            {
                // The whole call runs inside Send on the page thread, so it catches the getter's
                // own exception, not a PageException.
                return Page.Read(this.ViewModel(), bindable);
            }
            catch (Exception ex)
            {
                return "(" + ex.GetType().Name + ")";
            }
        }

        /// <summary>Waits until the UI thread and the page have done their work and the app was quiet for a moment.</summary>
        private void Settle()
        {
            var waited = Stopwatch.StartNew();
            while (!this.Closed && waited.Elapsed < LongestWait)
            {
                // Both calls are made before each quiet check. The page's queue runs in order, so
                // Send(() => 0) returns only after script work posted earlier has finished.
                ActivityHost.Invoke(() => { });
                this.page.Send(() => 0);
                // The app is quiet when no print or command happened for more than Quiet. The tick
                // gap is compared with 0.5 × Stopwatch.Frequency; for example, at 10,000,000 ticks
                // per second it must exceed 5,000,000 ticks.
                if (this.clock.ElapsedTicks - Interlocked.Read(ref this.lastEvent) > Quiet.TotalSeconds * Stopwatch.Frequency)
                {
                    return;
                }

                // Checks again every 50 ms until quiet, closed or LongestWait.
                Thread.Sleep(50);
            }
        }

        private void Touch() => Interlocked.Exchange(ref this.lastEvent, this.clock.ElapsedTicks);

        private void Print(string text)
        {
            // Every printed line counts as activity, which holds off Settle.
            this.Touch();
            lock (this.consoleLock)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>The page's file input: prints the files the app hands back to it.</summary>
        private sealed class FileInput : Java.Lang.Object, Android.Webkit.IValueCallback
        {
            private readonly Action<string> print;

            public FileInput(Action<string> print) => this.print = print;

            /// <summary>
            /// A JavaArray value prints its items joined by commas. Any other value, null included,
            /// prints nothing.
            /// </summary>
            public void OnReceiveValue(Java.Lang.Object value) => this.print("[page] file input gets " + (value is Android.Runtime.JavaArray files ? string.Join(", ", files.Items.Select(file => file.ToString())) : "nothing"));
        }
    }
}
