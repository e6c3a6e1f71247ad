using System.Configuration;

namespace SpaceElevator.Client.Mac.Properties
{
	/// <summary>
	/// The app's settings, kept between runs in the user's settings file.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		/// <summary>
		/// Empty until the person chooses one; the app then offers ~/Downloads.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string DownloadPath
		{
			get { return (string)this["DownloadPath"]; }
			set { this["DownloadPath"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("5242880")]
		public uint MaxChunkSize
		{
			get { return (uint)this["MaxChunkSize"]; }
			set { this["MaxChunkSize"] = value; }
		}

		[ApplicationScopedSetting]
		[DefaultSettingValue("http://basespace.ralnedex.com/help")]
		public string HelpUrl
		{
			get { return (string)this["HelpUrl"]; }
		}
	}
}
