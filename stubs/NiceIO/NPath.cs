// Stand-in for NiceIO, the outside path library that Build.cs uses (NuGet does not serve it):
// a small working replacement with only the members Build.cs calls, doing the real file-system work.
using System;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = Path.TrimEndingDirectorySeparator(path);
        }

        public static implicit operator NPath(string path) => new NPath(path);

        public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());

        public NPath Parent => new NPath(Path.GetDirectoryName(FullPath));

        public string FileName => Path.GetFileName(_path);

        public string Extension => Path.GetExtension(_path).TrimStart('.');

        string FullPath => Path.TrimEndingDirectorySeparator(Path.GetFullPath(_path));

        public NPath Combine(NPath other) => new NPath(Path.Combine(_path, other._path));

        public bool Exists() => File.Exists(_path) || Directory.Exists(_path);

        public bool HasExtension(params string[] extensions) =>
            extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase));

        public NPath[] Files() => Directory.GetFiles(_path).Select(f => new NPath(f)).ToArray();

        public NPath[] Files(string[] extensions) => Files().Where(f => f.HasExtension(extensions)).ToArray();

        public NPath[] FilesIfExists() => Directory.Exists(_path) ? Files() : new NPath[0];

        public NPath[] Contents(bool recurse) =>
            Directory.GetFileSystemEntries(_path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => new NPath(f)).ToArray();

        public override string ToString() => _path;

        public override bool Equals(object other) => other is NPath path && FullPath == path.FullPath;

        public override int GetHashCode() => FullPath.GetHashCode();

        public static bool operator==(NPath a, NPath b) => Equals(a, b);

        public static bool operator!=(NPath a, NPath b) => !Equals(a, b);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
