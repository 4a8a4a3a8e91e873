using WebSocketSharp.Server;

namespace ServerPlugins
{
    /// <summary>The /Engine service; it has no commands of its own yet.</summary>
    class Engine : WebSocketBehavior
    {
    }

    /// <summary>The /Encryptor service; it has no commands of its own yet.</summary>
    class Encryptor : WebSocketBehavior
    {
    }

    /// <summary>The /Utils service; it has no commands of its own yet.</summary>
    class Utils : WebSocketBehavior
    {
    }
}
