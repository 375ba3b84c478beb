/*
 * Gives the server one local data folder under LocalApplicationData, and Path joins a relative
 * name onto it.
 */
namespace Alritix;

public static class GameData
{
    public static readonly string Root = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alritix");

    // Resolves a path under the local data folder, creating the folder if possible.
    public static string Path(string rel)
    {
        // Creation errors are swallowed, so the returned path may point into a folder that does
        // not exist.
        try
        {
            System.IO.Directory.CreateDirectory(Root);
        }
        catch
        {
        }
        return System.IO.Path.Combine(Root, rel);
    }
}
