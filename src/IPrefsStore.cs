/*
 * Declares a key presence check and a copy from one key to another.
 */
namespace VoxelFPS.Launcher
{
    public interface IPrefsStore
    {
        bool Has(string key);

        int Copy(string from, string to);
    }
}
