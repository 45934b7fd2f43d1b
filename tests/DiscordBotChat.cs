using System.Collections.Generic;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>The game's chat window, with its lines readable.</summary>
    public class ReadableChat : Chat
    {
        internal List<string> Lines => m_chatBuffer;
    }
}
