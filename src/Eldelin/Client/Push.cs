using System;
using System.Collections.Generic;
using System.Text;
using Base;

namespace Eldelin.Client
{
	// This client on the Zalsabex push channel: started once by the application (InitInstance) with its name,
	// the client's unique id and the facts it reports about itself; the id also names its support uploads.
	public sealed class ZalsabexPush
	{
		/// <summary>
		/// Null until InitInstance runs; a second call replaces it.
		/// </summary>
		public static ZalsabexPush Instance { get; private set; }

		private readonly string _id;

		private ZalsabexPush(string id)
		{
			_id = id;
		}

		public string UploadId
		{
			get { return _id; }
		}

		public static void InitInstance(string name, string id, JDictionary info)
		{
			Instance = new ZalsabexPush(id);
			Log.WriteInfo("[push] {0} client {1}: {2}", name, id, info.ToOneLine());
		}

		public static JDictionary CreateDefaultPushInfo()
		{
			return new JDictionary
			{
				{ "app", Utils.AppNameWithModifier },
				{ "version", Debug.Version.ToString() },
				{ "platform", Utils.Platform },
				{ "os", Utils.OSVersion },
			};
		}
	}

	// The commands a push message can run on this client, by namespace and name; each takes the message's
	// JSON arguments.
	public sealed class PushCommands
	{
		public static readonly PushCommands Instance = new PushCommands();

		private readonly Dictionary<string, Action<JDictionary>> _commands = new Dictionary<string, Action<JDictionary>>();

		public void Register(string ns, string name, string doc, Action<JDictionary> command)
		{
			// Registering the same namespace and name again replaces the earlier command.
			lock (_commands)
				_commands[ns + "/" + name] = command;
		}

		// Runs the command a push message names; false when none is registered under that name.
		public bool Invoke(string ns, string name, JDictionary args)
		{
			Action<JDictionary> command;
			lock (_commands)
			{
				// The key joins the two parts with '/', so ("a/b", "c") and ("a", "b/c") name the
				// same command.
				if (!_commands.TryGetValue(ns + "/" + name, out command))
				{
					Log.WriteWarning("[push] no command {0}/{1}", ns, name);
					return false;
				}
			}
			// The command runs outside the lock, so it may register commands itself. Its
			// exceptions reach the caller.
			command(args);
			return true;
		}
	}

	public static class ZalsabexPushCommonHelpers
	{
		// A name usable as one folder or file name in an upload: characters Windows forbids in names become '_'.
		public static string CleanPath(string name)
		{
			var sb = new StringBuilder(name);
			for (int i = 0; i < sb.Length; i++)
			{
				// Control characters below space are replaced as well. Example: "a:b?\t" gives
				// "a_b__".
				if (sb[i] < ' ' || "<>:\"/\\|?*".IndexOf(sb[i]) >= 0)
					sb[i] = '_';
			}
			return sb.ToString();
		}
	}
}
