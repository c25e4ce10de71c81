/*
 * Finds iTunes data on Windows: whether its executable is installed, the newest library XML in the
 * standard My Music\iTunes folder, and the local file paths listed in such an XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Base;

namespace Eldelin
{
	public static class ITunes
	{
		public static string GetStandardITunesLibraryPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes");
		}

		public static bool IsITunesInstalled()
		{
			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			bool flag = File.Exists(Path.Combine(Path.Combine(folderPath, "iTunes"), "iTunes.exe"));
			if (flag)
			{
				return flag;
			}
			// Retries with the last six characters removed, so C:\Program Files (x86) becomes
			// C:\Program Files.
			if (folderPath.Length > 6)
			{
				folderPath = folderPath.Substring(0, folderPath.Length - 6);
				flag = File.Exists(Path.Combine(Path.Combine(folderPath, "iTunes"), "iTunes.exe"));
				if (flag)
				{
					return flag;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the iTunes*.xml in basedir with the latest UTC write time, or null when the
		/// folder or any matching file is missing; when times are equal, the first file listed
		/// wins.
		/// </summary>
		public static string GetITunesXmlPath(string basedir)
		{
			if (!Directory.Exists(basedir))
			{
				return null;
			}
			string text = null;
			long num = 0L;
			string[] files = Directory.GetFiles(basedir, "iTunes*.xml");
			foreach (string text2 in files)
			{
				FileInfo fileInfo = new FileInfo(text2);
				long ticks = fileInfo.LastWriteTimeUtc.Ticks;
				if (ticks > num)
				{
					num = ticks;
					text = text2;
				}
			}
			return text;
		}

		public static string GetITunesXmlPath()
		{
			string standardITunesLibraryPath = GetStandardITunesLibraryPath();
			if (standardITunesLibraryPath == null)
			{
				return null;
			}
			return GetITunesXmlPath(standardITunesLibraryPath);
		}

		public static IEnumerable<string> GetPathsFromITunesXml(string xmlpath)
		{
			using (StreamReader xmlfile = new StreamReader(xmlpath))
			{
				string input;
				while ((input = xmlfile.ReadLine()) != null)
				{
					int num = input.IndexOf("<string>file://");
					if (num == -1)
					{
						continue;
					}
					int num2 = input.IndexOf("</string>", num);
					if (num2 != -1)
					{
						num += "<string>".Length;
						yield return new Uri(System.Net.WebUtility.HtmlDecode(input.Substring(num, num2 - num))).LocalPath;
					}
				}
			}
		}
	}
}
