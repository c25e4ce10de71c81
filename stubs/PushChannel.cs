// Stand-in for the Zalsabex push channel (the push server and its connection to this client, not to be had):
// in-process, it carries a command message (namespace, command name, JSON arguments) as JSON text, as the wire
// would, to this client once it is started (ZalsabexPush.InitInstance), which runs the command registered under
// that name (PushCommands).
using Base;
using Eldelin.Client;

namespace Stubs
{
    public static class PushChannel
    {
        // false when the client is not started or has no such command
        public static bool Send(string ns, string command, JDictionary args)
        {
            if (ZalsabexPush.Instance == null)
                return false;
            var wire = JSON.JsonEncode(new JDictionary { { "namespace", ns }, { "command", command }, { "args", args } });
            var msg = (JDictionary)JSON.JsonDecode(wire);
            return PushCommands.Instance.Invoke(msg.GetString("namespace"), msg.GetString("command"), msg.GetOptDictionary("args"));
        }
    }
}
