/*
 * Reads the app's version name from the package manager once, in the constructor, and caches it
 * for IAppInfoProvider callers.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace QuasaBex.WorkTasks.Configuration.Droid
{
	[ExcludeFromCodeCoverage]
	public class AppInfoProvider : IAppInfoProvider
	{
		private readonly Context appContext;
		
		#region Constructors
		
		public AppInfoProvider()
		{
			appContext = Application.Context;

			// A flags value of zero requests no extra package details; only VersionName is kept.
			AppVersion = appContext.PackageManager.GetPackageInfo(appContext.PackageName, default(PackageInfoFlags)).VersionName;
		}
		
		#endregion
		
		#region IAppInfoProvider
		
		/// <summary>
		/// Gets the version number of the app
		/// </summary>
		public string AppVersion { get; private set; }
		
		#endregion
	}
}
