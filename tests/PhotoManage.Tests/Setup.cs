using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share one library database and the static language of L, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The two WPF types that the linked src files name only as types. WPF does not run on Linux, so
// each gets an empty declaration here (MarkupExtension with the one member TExtension overrides).
namespace System.Windows.Markup
{
    public abstract class MarkupExtension { public abstract object ProvideValue(IServiceProvider serviceProvider); }
}
namespace System.Windows.Media
{
    public abstract class ImageSource { }
}

namespace PhotoManage.Tests
{
    static class Setup
    {
        /// <summary>Points PHOTOMANAGE_DATA at a temp folder before Db is first touched.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("PHOTOMANAGE_DATA", Directory.CreateTempSubdirectory("pm-data").FullName);
            L.Init("lt");
        }

        /// <summary>A Db whose tables are empty.</summary>
        public static Db EmptyDb()
        {
            var db = new Db();
            using var c = db.Open();
            c.Exec("DELETE FROM photos; DELETE FROM roots; DELETE FROM thumbs; DELETE FROM embeddings; DELETE FROM settings");
            return db;
        }

        /// <summary>Writes a file of that many bytes, with that modified time when given.</summary>
        public static string Make(string dir, string relative, int bytes, DateTime? mtime = null)
        {
            var path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[bytes]);
            if (mtime is { } t) File.SetLastWriteTime(path, t);
            return path;
        }
    }
}
