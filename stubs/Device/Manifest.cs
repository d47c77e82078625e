// Stand-in for the phone's package installer: reads the app's AndroidManifest.xml (launcher
// activity, push messaging and token services, requested permissions) and finds the classes it names.
namespace QuasaBex.WorkTasks.Stubs.Device
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    /// <summary>
    /// What the installed app declares in its manifest.
    /// </summary>
    internal sealed class Manifest
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        /// <summary>
        /// Reads the manifest copied next to the app.
        /// </summary>
        /// <param name="path">The manifest file.</param>
        /// <param name="app">The app's assembly.</param>
        public Manifest(string path, Assembly app)
        {
            XElement manifest = XDocument.Load(path).Root;
            this.Package = (string)manifest.Attribute("package");
            this.Permissions = manifest.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name")).ToList();

            XElement application = manifest.Element("application");
            this.LauncherActivity = Find(app, application.Elements("activity"), "android.intent.action.MAIN");
            this.MessagingService = Find(app, application.Elements("service"), "com.google.firebase.MESSAGING_EVENT");
            this.IdService = Find(app, application.Elements("service"), "com.google.firebase.INSTANCE_ID_EVENT");
        }

        public string Package { get; }

        public IList<string> Permissions { get; }

        /// <summary>The activity with the MAIN action (the one the launcher starts).</summary>
        public Type LauncherActivity { get; }

        /// <summary>The service push messages are delivered to.</summary>
        public Type MessagingService { get; }

        /// <summary>The service push registration tokens are delivered to.</summary>
        public Type IdService { get; }

        private static Type Find(Assembly app, IEnumerable<XElement> components, string action)
        {
            XElement component = components.FirstOrDefault(c => c.Elements("intent-filter").Elements("action").Any(a => (string)a.Attribute(AndroidNs + "name") == action));
            if (component == null)
            {
                return null;
            }

            string name = (string)component.Attribute(AndroidNs + "name");
            return app.GetType(name) ?? throw new InvalidDataException("The manifest names " + name + ", which the app does not have.");
        }
    }
}
