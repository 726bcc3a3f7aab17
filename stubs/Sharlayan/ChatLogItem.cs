// Stand-in for the Sharlayan library, which reads the game's memory and is not served here.
// It holds only what the recorder's log reader sets and reads.
namespace Sharlayan.Core
{
    public class ChatLogItem
    {
        public long CaptureTimeTicks { get; set; }
        public short LogType0 { get; set; }
        public short LogType1 { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
    }
}

// The recorder names this namespace in a using directive but uses nothing from it.
namespace Sharlayan.Models
{
    internal class Placeholder
    {
    }
}
