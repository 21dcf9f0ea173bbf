// Stand-in for GTFO-API: the level and manager events the game raises, NetworkAPI (a packet
// waits for its target peer until that peer receives), and LiveEdit file watching.
using System.Collections.Concurrent;
using SNetwork;

namespace GTFO.API
{
    public static class LevelAPI
    {
        public static event Action OnBuildStart;
        public static event Action OnBuildDone;
        public static event Action OnLevelCleanup;

        internal static void BuildStart() => OnBuildStart?.Invoke();
        internal static void BuildDone() => OnBuildDone?.Invoke();
        internal static void LevelCleanup() => OnLevelCleanup?.Invoke();
    }

    public static class EventAPI
    {
        public static event Action OnManagersSetup;

        internal static void ManagersSetup() => OnManagersSetup?.Invoke();
    }

    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, object>> Handlers = new();
        private static readonly Queue<(string Name, object Packet, ulong Sender)> Pending = new();

        public static bool IsEventRegistered(string eventName) => Handlers.ContainsKey(eventName);

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct
        {
            if (!Handlers.TryAdd(eventName, (sender, packet) => onReceive(sender, (T)packet)))
            {
                throw new ArgumentException($"Network event '{eventName}' is already registered.");
            }
        }

        public static void InvokeEvent<T>(string eventName, T payload, SNet_Player target, SNet_ChannelType channelType) where T : struct
        {
            if (!Handlers.ContainsKey(eventName))
            {
                throw new InvalidOperationException($"Network event '{eventName}' is not registered.");
            }

            // Target and channel are ignored, and the packet is only queued with the local player
            // as sender until ReceivePending hands it to the handler registered in this process;
            // GTFO-API sends it over the network to the target peer.
            Pending.Enqueue((eventName, payload, SNet.LocalPlayer.Id));
        }

        /// <summary>The other peer receives what was sent to it.</summary>
        internal static int ReceivePending()
        {
            int received = 0;
            while (Pending.TryDequeue(out var item))
            {
                Handlers[item.Name](item.Sender, item.Packet);
                received++;
            }

            return received;
        }
    }
}

namespace GTFO.API.Utilities
{
    public sealed class LiveEditEventArgs
    {
        public string FullPath { get; internal set; }
    }

    public sealed class LiveEditListener
    {
        private readonly FileSystemWatcher _watcher;
        private readonly ConcurrentQueue<string> _changed = new();

        internal LiveEditListener(string path, string filter, bool includeSubDirectories)
        {
            _watcher = new FileSystemWatcher(path, filter) { IncludeSubdirectories = includeSubDirectories };
            _watcher.Changed += (_, e) => _changed.Enqueue(e.FullPath);
            _watcher.Created += (_, e) => _changed.Enqueue(e.FullPath);
            _watcher.Renamed += (_, e) => _changed.Enqueue(e.FullPath);
            _watcher.EnableRaisingEvents = true;
        }

        public event Action<LiveEditEventArgs> FileChanged;

        internal void Dispatch()
        {
            var seen = new HashSet<string>();
            while (_changed.TryDequeue(out var path))
            {
                if (seen.Add(path))
                {
                    FileChanged?.Invoke(new LiveEditEventArgs { FullPath = path });
                }
            }
        }
    }

    public static class LiveEdit
    {
        private static readonly List<LiveEditListener> Listeners = new();

        public static LiveEditListener CreateListener(string path, string filter, bool includeSubDirectories)
        {
            var listener = new LiveEditListener(path, filter, includeSubDirectories);
            Listeners.Add(listener);
            return listener;
        }

        /// <summary>Reads the file, retrying while another writer holds it, and hands its text on.</summary>
        public static void TryReadFileContent(string filepath, Action<string> onReaded)
        {
            for (int attempt = 1; ; attempt++)
            {
                string content;
                try
                {
                    content = File.ReadAllText(filepath);
                }
                catch (IOException)
                {
                    if (attempt == 10)
                    {
                        return;
                    }

                    Thread.Sleep(50);
                    continue;
                }

                onReaded(content);
                return;
            }
        }

        internal static void DispatchPending()
        {
            foreach (var listener in Listeners)
            {
                listener.Dispatch();
            }
        }
    }
}
