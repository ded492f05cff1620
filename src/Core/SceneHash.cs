/*
 * Folds each char of the name into a uint by XOR then multiply, and returns those bits as an int.
 */
namespace BrutalistickMP.Core;

/// Stable across machines, unlike string.GetHashCode.
public static class SceneHash
{
    public static int Of(string sceneName)
    {
        uint h = 2166136261;
        foreach (char c in sceneName)
        {
            h ^= c;
            h *= 16777619;
        }
        return unchecked((int)h);
    }
}
