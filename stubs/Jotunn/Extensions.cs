// Stand-in for the mod library's extension methods.
namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
    }
}
