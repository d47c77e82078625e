// Stand-in for the WebView's script engine running Assets/app.html: one script thread that makes the
// page's calls into MainController and the BindingProxy exports, as app.html does on its own (ready
// on load, bind on each state change, Initialize once per view model) and as typed lines ask.
namespace QuasaBex.WorkTasks.Stubs.Device
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Android.App;
    using Android.Webkit;
    using QuasaBex.WorkTasks.BindingDataTypes;
    using QuasaBex.WorkTasks.Droid;

    /// <summary>
    /// The page's side of the bridge.
    /// </summary>
    internal sealed class Page
    {
        /// <summary>BindingType.OneTime: getAllBindables lists methods with it, typed by their (void) return value.</summary>
        private const int OneTime = 12;

        private static readonly Regex StateChanged = new Regex(@"^window\.onStateChanged\('((?:[^'\\]|\\.)*)'\)$");
        private static readonly Regex HelpPageChanged = new Regex(@"^window\.onPropertyChanged\('([^']*)', 'CurrentHelpPage'\)$");

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly HashSet<Guid> initialized = new HashSet<Guid>();
        private readonly Action<string> print;
        private Navigator navigator;

        public Page(Action<string> print)
        {
            this.print = print;
            new Thread(this.Loop) { Name = "page", IsBackground = true }.Start();
        }

        /// <summary>The state the page shows (from the last onStateChanged).</summary>
        public string State { get; private set; }

        /// <summary>The proxy of the view model the page is bound to.</summary>
        public BindingProxy ViewModel { get; private set; }

        /// <summary>Set once the page is bound to its first view model.</summary>
        public ManualResetEventSlim Bound { get; } = new ManualResetEventSlim();

        /// <summary>A page finished loading: app.html's load handler calls MainController.ready().</summary>
        public void OnLoaded(WebView view, string url, bool loaded)
        {
            var controller = loaded && view.JavascriptInterfaces.TryGetValue("MainController", out Java.Lang.Object found) ? found as Navigator : null;
            if (controller != null)
            {
                this.Post(() =>
                {
                    this.navigator = controller;
                    this.print("[page] MainController.ready()");
                    controller.Ready();
                });
            }
        }

        /// <summary>Script the app runs in the page: a state change makes the page bind again.</summary>
        public void OnScript(string script)
        {
            Match match = StateChanged.Match(script);
            if (match.Success)
            {
                string state = Regex.Unescape(match.Groups[1].Value);
                this.Post(() => this.Bind(state));
            }

            Match help = HelpPageChanged.Match(script);
            if (help.Success)
            {
                this.Post(() => this.ShowHelpPage(help.Groups[1].Value));
            }
        }

        /// <summary>Runs a call on the script thread and waits for it.</summary>
        public T Send<T>(Func<T> call)
        {
            var done = new ManualResetEventSlim();
            T result = default;
            Exception error = null;
            this.queue.Add(() =>
            {
                try
                {
                    result = call();
                }
                catch (Exception ex)
                {
                    error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            if (error != null)
            {
                throw new PageException(error);
            }

            return result;
        }

        /// <summary>The bindables of a proxy: name, member type, nullable, data type.</summary>
        public static IList<(string Name, int MemberType, bool Nullable, int DataType)> Bindables(BindingProxy proxy)
        {
            proxy.HasBindables();
            string all = proxy.GetAllBindables();
            return string.IsNullOrEmpty(all)
                ? new List<(string, int, bool, int)>()
                : all.Split('/').Select(text => text.Split('|')).Select(p => (p[0], int.Parse(p[1]), p[2] == "True", int.Parse(p[3]))).ToList();
        }

        public static bool IsMethod((string Name, int MemberType, bool Nullable, int DataType) bindable) => bindable.MemberType == OneTime && bindable.DataType == (int)BindingInfo.BindingDataType.ComplexType;

        /// <summary>The value of a property as the page shows it.</summary>
        public static string Read(BindingProxy proxy, (string Name, int MemberType, bool Nullable, int DataType) b)
        {
            switch ((BindingInfo.BindingDataType)b.DataType)
            {
                case BindingInfo.BindingDataType.Boolean:
                    return proxy.GetBoolPropertyValue(b.Name) ? "true" : "false";
                case BindingInfo.BindingDataType.String:
                    return Quote(proxy.GetStringPropertyValue(b.Name));
                case BindingInfo.BindingDataType.Number:
                    return b.Nullable ? proxy.GetNullablePropertyValue(b.Name) ?? "null" : proxy.GetIntegerPropertyValue(b.Name).ToString();
                case BindingInfo.BindingDataType.Array:
                case BindingInfo.BindingDataType.ComplexTypeAsJsonArray:
                case BindingInfo.BindingDataType.VirtualizedStringList:
                    return Items(proxy.GetListPropertyValue(b.Name));
                case BindingInfo.BindingDataType.ComplexTypeObjectArray:
                    return Items(proxy.GetComplexListPropertyValue(b.Name));
                default:
                    return proxy.GetComplexPropertyValueAsString(b.Name);
            }
        }

        /// <summary>Sets a property as the page's input does.</summary>
        public static void Write(BindingProxy proxy, (string Name, int MemberType, bool Nullable, int DataType) b, string value)
        {
            switch ((BindingInfo.BindingDataType)b.DataType)
            {
                case BindingInfo.BindingDataType.Boolean:
                    proxy.SetBoolPropertyValue(b.Name, bool.Parse(value));
                    break;
                case BindingInfo.BindingDataType.Number when b.Nullable:
                    proxy.SetNullablePropertyValue(b.Name, value);
                    break;
                case BindingInfo.BindingDataType.Number:
                    proxy.SetIntegerPropertyValue(b.Name, int.Parse(value));
                    break;
                default:
                    proxy.SetStringPropertyValue(b.Name, value);
                    break;
            }
        }

        /// <summary>The items of a list, one per line.</summary>
        public static string Items(BindableList list)
        {
            if (list == null)
            {
                return "null";
            }

            var lines = new List<string> { "[" + list.Count + " of " + list.TotalItems + "]" };
            for (int i = 0; i < list.Count; i++)
            {
                BindingProxy item = list.IsObjectArray ? list.GetItemAsObject(i) : null;
                if (item == null)
                {
                    lines.Add("  " + i + ": " + list.GetItemAsString(i));
                    continue;
                }

                lines.Add("  " + i + ": " + string.Join(", ", Bindables(item).Where(b => !IsMethod(b)).Select(b => b.Name + " = " + Read(item, b))));
                item.DisposeObject();
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string Quote(string text) => text == null ? "null" : "\"" + text + "\"";

        private void Bind(string state)
        {
            this.State = state;
            this.ViewModel = this.navigator?.GetCurrentViewModel();
            this.Bound.Set();
            if (this.ViewModel == null)
            {
                return;
            }

            // As app.html: a screen's view model starts its work once its page is bound (Initialize: MAIN routes, SYNCHANDLER syncs).
            if (Bindables(this.ViewModel).Any(b => IsMethod(b) && b.Name == "Initialize") && this.initialized.Add(this.ViewModel.Id))
            {
                this.print("[page] invokeMethod('Initialize')");
                this.ViewModel.InvokeMethod("Initialize");
            }

            this.ShowHelpPage(this.ViewModel.GetPeerIdentifier());
        }

        /// <summary>As app.html in HELP: the page CurrentHelpPage names, read from the app's assets, with its heading and links.</summary>
        private void ShowHelpPage(string peerId)
        {
            if (this.ViewModel?.GetPeerIdentifier() != peerId || !Bindables(this.ViewModel).Any(b => b.Name == "CurrentHelpPage"))
            {
                return;
            }

            string page = this.ViewModel.GetStringPropertyValue("CurrentHelpPage");
            string file = Path.Combine(Application.AssetsDirectory, page ?? string.Empty);
            if (!File.Exists(file))
            {
                this.print("[page] help page " + Quote(page) + " is missing");
                return;
            }

            string html = File.ReadAllText(file);
            this.print("[page] help page " + page + ": " + Regex.Match(html, "<h1>(.*?)</h1>").Groups[1].Value + "; links: " + string.Join(", ", Regex.Matches(html, "href=\"([^\"]*)\"").Select(link => link.Groups[1].Value)));
        }

        private void Post(Action action) => this.queue.Add(action);

        private void Loop()
        {
            foreach (Action action in this.queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    this.print("[page] script error: " + (ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex));
                }
            }
        }
    }

    /// <summary>An error thrown into page script by a call across the bridge.</summary>
    internal sealed class PageException : Exception
    {
        public PageException(Exception inner) : base(inner.GetType().Name + ": " + inner.Message, inner) { }
    }
}
