/*
 * Holds ULN and DSN strings plus a Parameters object, with no logic of its own.
 */
namespace VelvoBex.Core.Enitity
{
    // 每次和服务器同步信息之后，打log时要夹带的信息
    public class LogMessage
    {
        // 当前用户dnom的uln
        public string ULN { get; set; }
        // 当前用户dnom连接的dongle的uln
        public string DSN { get; set; }

        public Parameters Parameters { get; set; }
    }
}
