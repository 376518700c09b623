/*
 * Updates an iOS property list during the build. It parses the file named by InfoPList and sets
 * the AppMetrica API key. It sets the session timeout only when SessionTimeoutDuration parses as
 * an integer, then writes the dictionary back to the same file in XML form. Any exception is
 * logged with its message and stack trace, and the task returns false.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;

namespace VALTADEX.Build.Task.iOS
{
	public class SetupAppMetricaiOS : Microsoft.Build.Utilities.Task
	{
		#region Info.plist keys
		private const string KeyAppMetricaAPIKey = "AppMetricaAPIKey";
		private const string KeyAppMetricaSessionTimeoutDuration = "AppMetricaSessionTimeoutDuration";
		#endregion Info.plist keys

		#region Properties
		[Required]
		public string InfoPList { get; set; }
		[Required]
		public string APIKey { get; set; }
		public string SessionTimeoutDuration { get; set; }
		#endregion Properties

		#region Execute implementation
		public override bool Execute()
		{
			try
			{
				FileInfo fiInfoPList = new FileInfo(InfoPList);
				NSDictionary dictInfoPList = (NSDictionary)PropertyListParser.Parse(fiInfoPList);

				dictInfoPList.AddOrSetValue(KeyAppMetricaAPIKey, APIKey);

				int sessionTimeoutDuration;
				// TryParse is false for an unset, empty or non-numeric value, so "30" stores the
				// integer 30, while "30s" leaves any timeout already in the file untouched.
				if (Int32.TryParse(SessionTimeoutDuration, out sessionTimeoutDuration))
				{
					dictInfoPList.AddOrSetValue(KeyAppMetricaSessionTimeoutDuration, sessionTimeoutDuration);
				}

				PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
				return true;
			}
			catch (Exception ex)
			{
				Log.LogError("Failed to setup AppMetrica settings.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
				return false;
			}
		}
		#endregion Execute implementation
	}
}
