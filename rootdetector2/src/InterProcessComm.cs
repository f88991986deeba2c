/*
 * Finds other running processes that share this process's name, can bring one of them to the
 * foreground via the user32 SetForegroundWindow call, and wraps XDMessaging in HighPerformanceUI
 * mode so instances can exchange string messages over a named channel. A Sender broadcasts text on
 * its channel. A Receiver registers the same channel and re-raises only matching messages through
 * its MessageReceived event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using XDMessaging;
using XDMessaging.Entities.Listeners;

namespace rootdetector2
{
  internal static class InterProcessComm
  {
    [DllImport("USER32.DLL", SetLastError = true)]
    static extern uint SetForegroundWindow(IntPtr hwnd);

    public static Process[] GetOtherProcessInstances()
    {
      var currProcess = Process.GetCurrentProcess();
      // Matches by process name and excludes the current process id, so the array is empty when
      // this is the only instance.
      return Process.GetProcessesByName(currProcess.ProcessName).Where(p => p.Id != currProcess.Id).ToArray();
    }

    public static void BringToFront(Process process)
    {
      // A null process or one without a main window gives IntPtr.Zero, and then nothing is done.
      var ptr = process?.MainWindowHandle ?? IntPtr.Zero;
      if (ptr == IntPtr.Zero)
        return;

      SetForegroundWindow(ptr);
    }

    internal class Sender
    {
      private readonly XDMessagingClient client;
      private readonly IXDBroadcaster broadcaster;
      private readonly string channel;

      internal Sender(string channelName)
      {
        // Rejects null, empty or whitespace names before any messaging objects are created.
        if (string.IsNullOrWhiteSpace(channelName))
          throw new ArgumentException($"Invalid channel name!");

        client = new XDMessagingClient();
        broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
        channel = channelName;
      }

      internal void Send(string message)
      {
        broadcaster.SendToChannel(channel, message);
      }
    }

    internal class Receiver
    {
      private readonly XDMessagingClient client;
      private readonly IXDListener listener;
      private readonly string channel;

      internal Receiver(string channelName)
      {
        if (string.IsNullOrWhiteSpace(channelName))
          throw new ArgumentException($"Invalid channel name!");

        client = new XDMessagingClient();
        listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
        channel = channelName;

        // The handler is attached before the channel is registered, so messages arriving right
        // after registration are already handled.
        listener.MessageReceived += Listener_MessageReceived;
        listener.RegisterChannel(channelName);
      }

      private void Listener_MessageReceived(object sender, XDMessageEventArgs e)
      {
        // Drops datagrams whose channel differs, using a case-sensitive ordinal comparison.
        if (string.Equals(channel, e.DataGram.Channel, StringComparison.Ordinal) == false)
          return;

        MessageReceived?.Invoke(e.DataGram.Message);
      }

      internal event Action<string> MessageReceived;
    }
  }
}
