// Stand-in host's single-copy guard, in place of the Windows program's named mutex and activation event: .NET has
// no named events off Windows, and its named mutex would be shared by every home on the machine. A lock file held
// for the life of the process claims the data root, and a local socket beside it carries a later start's request
// to come forward.
using System.Net.Sockets;

namespace Zenrenor.StandInHost;

internal static class OneCopy
{
    // Kept in a static field so the lock lives as long as the process.
    static FileStream? _claim;

    /// <summary>
    /// Claims the single copy of the data in <paramref name="folder"/> and listens for later starts, each of which runs
    /// <paramref name="comeForward"/>. False when another copy holds it; that copy has then been asked to come forward.
    /// </summary>
    public static bool TryClaim(string folder, Action comeForward)
    {
        string lockPath = Path.Combine(folder, "instance.lock"), socketPath = Path.Combine(folder, "instance.sock");
        try
        {
            Directory.CreateDirectory(folder);
            try
            {
                _claim = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                // The handshake is a convenience: the second copy exits even if it cannot be delivered.
                try
                {
                    using var knock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    knock.Connect(new UnixDomainSocketEndPoint(socketPath));
                }
                catch (SocketException)
                {
                }
                return false;
            }

            // Left behind only by a copy that has gone, since this one holds the lock.
            File.Delete(socketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(socketPath));
            listener.Listen();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        listener.Accept().Dispose();
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    comeForward();
                }
            })
            {
                IsBackground = true,
                Name = "second-start listener",
            }.Start();
            return true;
        }
        catch (Exception)
        {
            // As the Windows program: refusing to start over a guard that could not be made would strand the user.
            return true;
        }
    }
}
