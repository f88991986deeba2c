// Stand-in for the XDMessaging package (not served by the package registry here). Only what the
// program calls, in HighPerformanceUI mode: a message sent to a channel reaches every listener of that
// channel in the processes of this machine. Each listener has an inbox folder under
// <temp>/xdmessaging/<channel>/; a broadcast writes the message into every inbox, and the listener
// raises MessageReceived on the thread that created it (the UI thread) when one arrives.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        HighPerformanceUI,
    }

    public class DataGram
    {
        internal DataGram(string channel, string message)
        {
            Channel = channel;
            Message = message;
        }

        public string Channel { get; }

        public string Message { get; }
    }

    public class XDMessageEventArgs : EventArgs
    {
        internal XDMessageEventArgs(DataGram dataGram)
        {
            DataGram = dataGram;
        }

        public DataGram DataGram { get; }
    }

    public interface IXDBroadcaster
    {
        void SendToChannel(string channel, string message);
    }

    public interface IXDListener
    {
        event EventHandler<XDMessageEventArgs> MessageReceived;

        void RegisterChannel(string channel);
    }

    public class XDMessagingClient
    {
        internal static string ChannelDir(string channel) => Path.Combine(Path.GetTempPath(), "xdmessaging", channel);

        public BroadcasterFactory Broadcasters { get; } = new BroadcasterFactory();

        public ListenerFactory Listeners { get; } = new ListenerFactory();
    }

    public class BroadcasterFactory
    {
        public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode) => new InboxBroadcaster();

        private class InboxBroadcaster : IXDBroadcaster
        {
            public void SendToChannel(string channel, string message)
            {
                string channelDir = XDMessagingClient.ChannelDir(channel);
                if (!Directory.Exists(channelDir))
                    return;

                foreach (string inbox in Directory.GetDirectories(channelDir))
                {
                    if (!IsListenerProcessRunning(inbox))
                    {
                        Directory.Delete(inbox, recursive: true);
                        continue;
                    }

                    string name = Guid.NewGuid().ToString("N");
                    File.WriteAllText(Path.Combine(inbox, name + ".tmp"), message);
                    File.Move(Path.Combine(inbox, name + ".tmp"), Path.Combine(inbox, DateTime.UtcNow.Ticks + "_" + name + ".msg"));
                }
            }

            private static bool IsListenerProcessRunning(string inbox)
            {
                try
                {
                    return !Process.GetProcessById(int.Parse(Path.GetFileName(inbox).Split('_')[0])).HasExited;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }
    }

    public class ListenerFactory
    {
        public IXDListener GetListenerForMode(XDTransportMode mode) => new Entities.Listeners.InboxListener();
    }
}

namespace XDMessaging.Entities.Listeners
{
    internal class InboxListener : IXDListener
    {
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public event EventHandler<XDMessageEventArgs> MessageReceived;

        public void RegisterChannel(string channel)
        {
            string inbox = Path.Combine(XDMessagingClient.ChannelDir(channel), Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(inbox);
            new Thread(() => Poll(channel, inbox)) { IsBackground = true, Name = "XDMessaging " + channel }.Start();
        }

        private void Poll(string channel, string inbox)
        {
            while (true)
            {
                Thread.Sleep(100);
                foreach (string file in Directory.GetFiles(inbox, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var args = new XDMessageEventArgs(new DataGram(channel, File.ReadAllText(file)));
                    File.Delete(file);
                    if (context != null)
                        context.Post(_ => MessageReceived?.Invoke(this, args), null);
                    else
                        MessageReceived?.Invoke(this, args);
                }
            }
        }
    }
}
