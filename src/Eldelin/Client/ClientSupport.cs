/*
 * Registers two push commands that gather diagnostic data into a temporary zip and hand it to a
 * RemoteSupportUploader, and keeps the delegate lists through which other code adds content to
 * that zip. Init must run before the commands exist; the logs command reads both delegate lists
 * each time it runs, so delegates added later still count. Each command picks a unique temp path
 * synchronously and then works on a thread-pool item: start the uploader, write and close the zip,
 * reopen it for Finish, and delete it whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Base;
using Base.IO;
using ICSharpCode.SharpZipLib.Zip;
using Eldelin.JSONExtensions;

namespace Eldelin.Client
{
	public static class ClientSupport
	{
		/// <summary>
		/// Each delegate yields (title, body) pairs, and the logs command appends every pair to
		/// system_info.txt; in this class entries are only added, never removed.
		/// </summary>
		private static List<Func<IEnumerable<Tuple<string, string>>>> _getclientinfo = new List<Func<IEnumerable<Tuple<string, string>>>>();

		/// <summary>
		/// Each delegate yields (folder, file name, content) triples that the logs command writes
		/// as zip entries named folder/name, after CleanPath is applied to both parts.
		/// </summary>
		private static List<Func<IEnumerable<Tuple<string, string, byte[]>>>> _getclientfiles = new List<Func<IEnumerable<Tuple<string, string, byte[]>>>>();

		public static void AddClientInfoDelegate(Func<IEnumerable<Tuple<string, string>>> getclientinfo)
		{
			if (getclientinfo == null)
			{
				throw new ArgumentNullException();
			}
			_getclientinfo.Add(getclientinfo);
		}

		public static void AddClientFilesDelegate(Func<IEnumerable<Tuple<string, string, byte[]>>> getclientfile)
		{
			if (getclientfile == null)
			{
				throw new ArgumentNullException();
			}
			_getclientfiles.Add(getclientfile);
		}

		public static void Init(bool pullraatserver)
		{
			// Sets SharpZipLib's process-wide default code page so that entry names, such as
			// non-ASCII log file names, are encoded as UTF-8 in every zip created afterwards.
			ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;
			PushCommands.Instance.Register("zalsabex", "upload_logs_and_settings2", "Upload logs to Zalsabex account.\n            In: {\n                'url'         : string,  // url to send file to\n                'description' : string?\n            }", delegate (JDictionary j)
			{
				string localApplicationDataDirectory = Utils.GetLocalApplicationDataDirectory();
				string text = Path.Combine(localApplicationDataDirectory, "Temp");
				LongPathDirectory.CreateDirectory(text);
				// The GUID keeps concurrent uploads from sharing a temp file, and the path is
				// fixed before queuing so the finally block deletes the same file.
				string zipfile = Path.Combine(text, "LogUpload-" + Guid.NewGuid().ToString() + ".zip");
				// The work runs on the thread pool so the command handler returns at once; nothing
				// awaits this async delegate, so exceptions inside it are logged rather than
				// propagated.
				ThreadPool.QueueUserWorkItem(async delegate
				{
					try
					{
						// The remote name is Logs-<UploadId>-<UTC round-trip time>; removing '-'
						// and ':' leaves only digits, 'T', '.' and 'Z' in the timestamp part.
						RemoteSupportUploader up = new RemoteSupportUploader(string.Format("Logs-{0}-{1}.zip", ZalsabexPush.Instance.UploadId, DateTime.UtcNow.ToString("o").Replace("-", "").Replace(":", "")), j.GetString("url"));
						// Start is awaited before any collection, so a failing start skips zip
						// creation; File.Delete in the finally does not throw for the file that
						// was never written.
						await up.Start();
						using (FileStream baseOutputStream = File.OpenWrite(zipfile))
						{
							using (ZipOutputStream zipstream = new ZipOutputStream(baseOutputStream))
							{
								// Collection failures are caught while the zip is still open, so a
								// partial archive, with the exception text in
								// ERROR_GETTING_FILES.txt, is still closed and uploaded.
								try
								{
									string text2 = Path.Combine(localApplicationDataDirectory, "Logs");
									string text3 = ExceptionUtils.SysInfoToString();
									string text4 = _GetAdditionalSystemInfo();
									foreach (Func<IEnumerable<Tuple<string, string>>> item in _getclientinfo)
									{
										foreach (Tuple<string, string> item2 in item())
										{
											// Each contributed pair becomes a titled section: a
											// newline, the title, a dashed rule, the body and a
											// blank line.
											text3 = text3 + "\n" + item2.Item1 + "\n--------------------------------------------------------------------------------------\n" + item2.Item2 + "\n\n";
										}
									}
									// _GetAdditionalSystemInfo returns null only when building its
									// report throws, and in that case nothing is appended.
									if (text4 != null)
									{
										text3 = text3 + "\n" + text4;
									}
									byte[] bytes = Encoding.UTF8.GetBytes(text3);
									ZipEntry entry = new ZipEntry("system_info.txt");
									zipstream.PutNextEntry(entry);
									zipstream.Write(bytes, 0, bytes.Length);
									if (Directory.Exists(text2))
									{
										string[] files = Directory.GetFiles(text2);
										foreach (string text5 in files)
										{
											// Files whose names begin with '_' are left out of
											// both log folders; the settings and registry folders
											// have no such filter.
											if (text5.Length > 0 && Path.GetFileName(text5)[0] != '_')
											{
												entry = new ZipEntry("ZalsabexLogs/" + Path.GetFileName(text5));
												zipstream.PutNextEntry(entry);
												// Sharing Write and Delete lets the code copy files
												// that other code still holds open for writing, as
												// they stand at that moment.
												using (FileStream fileStream = File.Open(text5, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
												{
													fileStream.CopyTo(zipstream);
												}
											}
										}
									}
									if (pullraatserver)
									{
										// RAATServer data is looked up as a sibling of the local
										// application data folder, so <parent>\<appdir> maps to
										// <parent>\RAATServer.
										string raatdir = Path.Combine(Path.GetDirectoryName(localApplicationDataDirectory), "RAATServer");
										text2 = Path.Combine(raatdir, "Logs");
										if (Directory.Exists(text2))
										{
											string[] files = Directory.GetFiles(text2);
											foreach (string text5 in files)
											{
												if (text5.Length > 0 && Path.GetFileName(text5)[0] != '_')
												{
													entry = new ZipEntry("RAATServerLogs/" + Path.GetFileName(text5));
													zipstream.PutNextEntry(entry);
													using (FileStream fileStream2 = File.Open(text5, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
													{
														fileStream2.CopyTo(zipstream);
													}
												}
											}
										}
									}
									foreach (Func<IEnumerable<Tuple<string, string, byte[]>>> item3 in _getclientfiles)
									{
										foreach (Tuple<string, string, byte[]> item4 in item3())
										{
											// Both parts pass through CleanPath before being
											// joined with '/' into the entry name.
											string text6 = ZalsabexPushCommonHelpers.CleanPath(item4.Item1);
											string text7 = ZalsabexPushCommonHelpers.CleanPath(item4.Item2);
											entry = new ZipEntry(text6 + "/" + text7);
											zipstream.PutNextEntry(entry);
											zipstream.Write(item4.Item3, 0, item4.Item3.Length);
										}
									}
									text2 = Path.Combine(localApplicationDataDirectory, "Settings");
									if (Directory.Exists(text2))
									{
										string[] files = Directory.GetFiles(text2);
										foreach (string text8 in files)
										{
											entry = new ZipEntry("ZalsabexSettings/" + Path.GetFileName(text8));
											zipstream.PutNextEntry(entry);
											using (FileStream fileStream3 = File.Open(text8, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
											{
												fileStream3.CopyTo(zipstream);
											}
										}
									}
									text2 = Path.Combine(Path.Combine(localApplicationDataDirectory, "Database"), "Registry");
									if (Directory.Exists(text2))
									{
										List<string> list = Utils.IterateFilesRecursively(text2);
										foreach (string item5 in list)
										{
											// The entry name keeps the path below Registry:
											// Substring drops the directory and its separator, and
											// backslashes become '/', so <Registry>\a\b.dat
											// becomes ZalsabexRegistry/a/b.dat.
											entry = new ZipEntry("ZalsabexRegistry/" + item5.Substring(text2.Length + 1).Replace("\\", "/"));
											zipstream.PutNextEntry(entry);
											using (FileStream fileStream4 = File.Open(item5, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
											{
												fileStream4.CopyTo(zipstream);
											}
										}
									}
									if (pullraatserver)
									{
										string raatdir = Path.Combine(Path.GetDirectoryName(localApplicationDataDirectory), "RAATServer");
										text2 = Path.Combine(raatdir, "Settings");
										if (Directory.Exists(text2))
										{
											string[] files = Directory.GetFiles(text2);
											foreach (string text8 in files)
											{
												entry = new ZipEntry("RAATServerSettings/" + Path.GetFileName(text8));
												zipstream.PutNextEntry(entry);
												using (FileStream fileStream5 = File.Open(text8, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
												{
													fileStream5.CopyTo(zipstream);
												}
											}
										}
									}
								}
								catch (Exception e)
								{
									ZipEntry entry = new ZipEntry("ERROR_GETTING_FILES.txt");
									zipstream.PutNextEntry(entry);
									byte[] bytes2 = Encoding.UTF8.GetBytes(e.ToString());
									zipstream.Write(bytes2, 0, bytes2.Length);
								}
							}
						}
						// The zip is reopened only after both using blocks have closed it, so its
						// central directory is written before Finish reads the file.
						using (FileStream fs = File.OpenRead(zipfile))
						{
							await up.Finish(fs);
						}
					}
					catch (Exception ex)
					{
						Log.WriteError("[clientsupport] " + ex.ToString());
					}
					finally
					{
						// Deletes the temp zip whether the upload succeeded or failed.
						File.Delete(zipfile);
					}
				});
			});
			// Follows the same pattern as the logs command, but the zip holds only the newest
			// iTunes*.xml that ITunes.GetITunesXmlPath finds.
			PushCommands.Instance.Register("zalsabex", "upload_itunesxml2", "Upload iTunesXML to Zalsabex account.\n            In: {\n                'url'         : string  // url to send file to\n                'description' : string?\n            }", delegate (JDictionary j)
			{
				string localApplicationDataDirectory = Utils.GetLocalApplicationDataDirectory();
				LongPathDirectory.CreateDirectory(Path.Combine(localApplicationDataDirectory, "Temp"));
				string text = Path.Combine(Path.Combine(localApplicationDataDirectory, "Temp"), "itunesxml-" + Guid.NewGuid().ToString() + ".zip");
				ThreadPool.QueueUserWorkItem(async delegate
				{
					try
					{
						RemoteSupportUploader remoteSupportUploader = new RemoteSupportUploader(string.Format("iTunesXML-{0}-{1}.zip", ZalsabexPush.Instance.UploadId, DateTime.UtcNow.ToString("o").Replace("-", "").Replace(":", "")), j.GetString("url"));
						await remoteSupportUploader.Start();
						string iTunesXmlPath = ITunes.GetITunesXmlPath();
						// When no library XML is found, or the file has gone, only a warning is
						// logged and Finish is not called for the started upload.
						if (iTunesXmlPath == null)
						{
							Log.WriteWarning("[clientsupport] No iTunesXml found");
						}
						else if (!File.Exists(iTunesXmlPath))
						{
							Log.WriteWarning("[clientsupport] Missing iTunesXml at {0}", iTunesXmlPath);
						}
						else
						{
							using (FileStream fileStream = File.OpenWrite(text))
							{
								using (FileStream fileStream2 = File.Open(iTunesXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
								{
									// The zip stream is disposed before the outer streams, which
									// finishes the archive while the file is still open.
									using (ZipOutputStream zipOutputStream = new ZipOutputStream(fileStream))
									{
										ZipEntry entry = new ZipEntry(Path.GetFileName(iTunesXmlPath));
										zipOutputStream.PutNextEntry(entry);
										fileStream2.CopyTo(zipOutputStream);
									}
								}
							}
							using (FileStream fileStream = File.OpenRead(text))
							{
								await remoteSupportUploader.Finish(fileStream);
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteError("[clientsupport] " + ex.ToString());
					}
					finally
					{
						File.Delete(text);
					}
				});
			});
		}

		/// <summary>
		/// Appends one report block for a command: a "Ran" or "Failed ... exit code" header, stdout
		/// and stderr sections only when they are not blank, and a trailing empty line. Exceptions
		/// from running the process are written into the block instead of thrown.
		/// </summary>
		private static void run(StringBuilder sb, string cmd, string args)
		{
			try
			{
				string stdOut;
				string stdErr;
				int num = Utils.RunProcess(cmd, args, out stdOut, out stdErr);
				if (num != 0)
				{
					sb.AppendLine($"Failed to run '{cmd} {args}': exit code {num}");
					if (!string.IsNullOrWhiteSpace(stdOut))
					{
						sb.AppendLine("--stdout------------------------------------------------------------------------------");
						sb.AppendLine(stdOut);
					}
					if (!string.IsNullOrWhiteSpace(stdErr))
					{
						sb.AppendLine("--stderr------------------------------------------------------------------------------");
						sb.AppendLine(stdErr);
					}
				}
				else
				{
					sb.AppendLine($"Ran '{cmd} {args}'");
					if (!string.IsNullOrWhiteSpace(stdOut))
					{
						sb.AppendLine("--stdout------------------------------------------------------------------------------");
						sb.AppendLine(stdOut);
					}
					if (!string.IsNullOrWhiteSpace(stdErr))
					{
						sb.AppendLine("--stderr------------------------------------------------------------------------------");
						sb.AppendLine(stdErr);
					}
				}
			}
			catch (Exception ex)
			{
				sb.AppendLine($"Failed to run '{cmd} {args}': {ex}");
			}
			sb.AppendLine("");
		}

		/// <summary>
		/// Returns WMIC's logical-disk listing for this machine (device, size, free space, type,
		/// file system, volume name) as text, or null if building the report throws; failures of
		/// the command itself reach the text through run.
		/// </summary>
		private static string _GetAdditionalSystemInfo()
		{
			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				run(stringBuilder, "c:\\Windows\\System32\\Wbem\\WMIC.exe", $"/node:\"{Environment.MachineName}\" LogicalDisk Get DeviceID,Size,FreeSpace,DriveType,FileSystem,VolumeName");
				return stringBuilder.ToString();
			}
			catch (Exception ex)
			{
				Log.WriteError("[clientsupport] " + ex.ToString());
				return null;
			}
		}
	}
}
