using System.IO;

namespace EpicLootProgressionFix;

// Writes to a temporary file first, then swaps it in. Best-effort, not
// transactional.
internal static class WholeFile
{
  internal static void Replace(string path, byte[] bytes)
  {
    string temp = path + ".tmp";
    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
      FileShare.None))
    {
      stream.Write(bytes, 0, bytes.Length);
      stream.Flush(true);
    }

    if (File.Exists(path)) File.Replace(temp, path, null);
    else File.Move(temp, path);
  }
}
