/*
 * Supplies Android device details for DeviceInfoProviderBase, reading each value afresh on every
 * access from build info, secure settings, storage statistics or the injected persistence
 * provider. The badge, status bar and sound methods have empty bodies here.
 */
using Android.App;
using Android.OS;
using Android.Provider;
using QuasaBex.WorkTasks.Framework.Configuration;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace QuasaBex.WorkTasks.Configuration.Droid
{
	[ExcludeFromCodeCoverage]
	public class DeviceInfoProvider : DeviceInfoProviderBase
	{
		private readonly Android.Content.Context appContext;
		private readonly IPersistenceProvider persistenceProvider;
		
		#region Constructors
		
		public DeviceInfoProvider(IPersistenceProvider persistenceProvider)
		{
			appContext = Application.Context;
			this.persistenceProvider = persistenceProvider;
		}
		
		#endregion
		
		#region DeviceInfoProviderBase
		
		/// <summary>
		/// The token comes from persisted storage under a fixed key, not from the platform.
		/// </summary>
		public override string PushNotificationToken => persistenceProvider.GetValue("WorkTasks_GCMRegistrationToken");

		public override string DeviceId => Settings.Secure.GetString(appContext.ContentResolver, Settings.Secure.AndroidId);

		public override string DeviceName => Build.Model;

		public override string OSVersion => Build.VERSION.Release;

		public override string OSType => "Android";

		public override string OSName
		{
			get
			{
				// API levels 21 to 30 map to release names, and any other level falls to Unknown;
				// for example, level 25 gives Nougat.
				switch (Convert.ToInt32(Build.VERSION.SdkInt))
				{
					case 21:
					case 22:
						return "Lollipop";
					case 23:
						return "Marshmallow";
					case 24:
					case 25:
						return "Nougat";
					case 26:
					case 27:
						return "Oreo";
					case 28:
						return "Pie";
					case 29:
						return "Android 10";
					case 30:
						return "Android 11";
					default:
						return "Unknown";
				}
			}
		}

		/// <summary>
		/// GetDir creates the private Database directory when it is absent, and the database file
		/// name is then joined to its absolute path.
		/// </summary>
		public override string DatabasePath => Path.Combine(Application.Context.GetDir("Database", Android.Content.FileCreationMode.Private).AbsolutePath, "worktaskspro.db3");

		public override long TotalAvailableMemory
		{
			get
			{
				var path = new StatFs(Android.OS.Environment.GetExternalStoragePublicDirectory(string.Empty).ToString());
				var blockSize = path.BlockSizeLong;

				// Free bytes divided by 1024 gives kilobytes of free storage, so 1,000,000 free
				// 4096-byte blocks yield 4,000,000.
				return (path.FreeBlocksLong * blockSize) / 1024;
			}
		}

		public override void SetBadgeCount(int badgeCount)
		{
		}

		public override void ClearBadgeCount()
		{
		}

		public override void ShowStatusBar()
		{
		}

		public override void PlayNotificationSound(string tone)
		{
		}
		
		#endregion
	}
}
