/*
 * The assistant itself, as the bridge sees it. UIHookNative forwards the client's events here.
 * Start keeps the server and the client's version; each handler logs what it was given and lets
 * it through: packets unchanged, hotkeys left to the client, positions accepted.
 */
using uo_copilot.Utility;

namespace uo_copilot
{
    internal sealed class Client
    {
        public static Client Instance { get; } = new Client();

        public Persistence.Server? Server { get; private set; }
        public uint ClientVersion { get; private set; }

        public void Start(Persistence.Server server, uint clientVersion)
        {
            Server = server;
            ClientVersion = clientVersion;
            Log.Debug("Client started: server {0}, client version 0x{1:X8}", server.CUOClient, clientVersion);
        }

        public void OnTick()
        {
        }

        public void OnConnected()
        {
            Log.Debug("Client connected");
        }

        public void OnDisconnected()
        {
            Log.Debug("Client disconnected");
        }

        /// <summary>
        /// True leaves the key to the client as well.
        /// </summary>
        public bool OnHotKeyHandler(int key, int mod, bool pressed)
        {
            Log.Debug("Hotkey: key {0}, mod {1}, pressed {2}", key, mod, pressed);
            return true;
        }

        public void OnMouseHandler(int button, int wheel)
        {
            Log.Debug("Mouse: button {0}, wheel {1}", button, wheel);
        }

        public bool OnPlayerPositionChanged(int x, int y, int z)
        {
            Log.Debug("Player position: {0}, {1}, {2}", x, y, z);
            return true;
        }

        public void OnFocusGained()
        {
            Log.Debug("Focus gained");
        }

        public void OnFocusLost()
        {
            Log.Debug("Focus lost");
        }

        /// <summary>
        /// data may be longer than length; only the first length bytes are the packet.
        /// </summary>
        public bool OnPacketRecv(ref byte[] data, ref int length)
        {
            Log.Debug("Packet received: id 0x{0:X2}, length {1}", data[0], length);
            return true;
        }

        public bool OnPacketSend(ref byte[] data, ref int length)
        {
            Log.Debug("Packet sent: id 0x{0:X2}, length {1}", data[0], length);
            return true;
        }
    }
}
