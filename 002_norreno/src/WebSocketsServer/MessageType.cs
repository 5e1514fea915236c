/*
 * Message categories, with Error as -1 and None as 0.
 */
namespace WebSocketsServer
{
    public enum MessageType
    {
        Error = -1,
        None = 0,
        Login = 1,
        Logout = 2,
        ChatInfo = 3
    }
}
