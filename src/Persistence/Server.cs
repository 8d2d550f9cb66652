/*
 * The server the assistant plays on, as far as the bridge needs it: the path of the game client's
 * library.
 */
namespace uo_copilot.Persistence
{
    public class Server
    {
        public string CUOClient { get; set; } = string.Empty;
    }
}
