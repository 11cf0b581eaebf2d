// Stand-in for WinSparkle (a native update library that cannot be had here): a plain stand-in that
// checks for no update. Written from BeldaDor's callers.
public static class WinSparkle
{
    public static void win_sparkle_set_appcast_url(string url)
    {
    }

    public static void win_sparkle_check_update_with_ui()
    {
    }
}
