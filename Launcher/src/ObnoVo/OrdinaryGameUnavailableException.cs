using System;

namespace ObnoVo
{
    /// <summary>
    /// The game cannot be started under the ordinary user token while updates are paused. The
    /// message is shown to the player as is.
    /// </summary>
    internal sealed class OrdinaryGameUnavailableException : Exception
    {
        public OrdinaryGameUnavailableException(Exception inner)
            : base("本次已暫停更新，且 Windows 未能以一般權限開啟遊戲。請回到平常玩遊戲的 Windows 桌面，再從捷徑開啟啟動器。", inner) { }
    }
}
