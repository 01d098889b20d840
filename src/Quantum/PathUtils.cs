/*
 * Static helpers that work on path strings. MakeRelativeToFolder first normalizes separators to
 * forward slashes, then cuts the path after a folder name. The Fast variant does no normalization
 * and relies on the caller passing the folder with its own slashes.
 */
namespace Quantum {
  public static class PathUtils {
    
    [System.Obsolete("Use System.IO.Path")]
    public static string Combine(char separator, params string[] paths) {
      if (paths == null || paths.Length == 0) {
        return "";
      }
      return string.Join(separator.ToString(), paths);
    }

    public static string Combine(params string[] paths) {
      if (paths == null || paths.Length == 0) {
        return "";
      }

      var result = paths[0];
      for (int i = 1; i < paths.Length; i++) {
        result = System.IO.Path.Combine(result, paths[i]);
      }

      return result;
    }

    public static bool MakeRelativeToFolder(string path, string folder, out string result) {
      result = string.Empty;

      string sanePath = MakeSane(path);
      // A path that is the folder itself or ends with it counts as relative, with an empty result:
      // "Assets/Res" with folder "Res" gives true and "".
      if (sanePath.Equals(folder, System.StringComparison.Ordinal) || 
          sanePath.EndsWith("/" + folder, System.StringComparison.Ordinal)) {
        return true;
      }

      // The first "folder/" match is used: "a/Res/b/c.png" with "Res" gives start 2, length 4,
      // result "b/c.png".
      int start = sanePath.IndexOf(folder + "/", System.StringComparison.Ordinal);
      int folderLength = folder.Length + 1;
      if (start >= 0 && sanePath.Length >= folderLength) {
        result = sanePath.Substring(start + folderLength, sanePath.Length - start - folderLength);
        return true;
      }

      return false;
    }
    
    public static bool MakeRelativeToFolderFast(string path, string folderWithSlashes, out string result) {
      int start = path.IndexOf(folderWithSlashes, System.StringComparison.Ordinal);
      if (start < 0) {
        result = string.Empty;
        return false;
      }
      
      // special case: a folder without a leading slash
      // must be found at the very start of the path
      if (folderWithSlashes[0] != '/') {
        if (start > 0) {
          result = string.Empty;
          return false;
        }
      }

      // Everything after the matched text is returned, so "/Res/" in "x/Res/y" yields "y".
      result = path.Substring(start + folderWithSlashes.Length);
      return true;
    }

    public static string GetPathWithoutExtension(string path) {
      if (path == null) {
        return null;
      }
      
      // The last dot anywhere counts, so a dot in a folder name with no extension after it cuts
      // there.
      int lastIndex = path.LastIndexOf('.');
      if (lastIndex == -1) {
        return path;
      }
      
      return path.Substring(0, lastIndex);
    }

    public static bool IsRelativeToFolder(string path, string folder) {
      return MakeRelativeToFolder(path, folder, out var dummy);
    }
    
    /// <summary>
    /// Backslashes become forward slashes, one pass merges doubled slashes, then leading and
    /// trailing slashes are dropped.
    /// </summary>
    public static string MakeSane(string path) => path.Replace("\\", "/").Replace("//", "/").
                                                       TrimEnd('\\', '/').
                                                       TrimStart('\\', '/');
  }
}
