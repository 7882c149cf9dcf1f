/*
 * Holds the Android target platform name as a one-element array.
 */
namespace Pram.Platform.Android
{
    static class BeeTargetPlatformNamesAndroid
    {
        internal static readonly string[] Names = { "Android" };
    }
}
