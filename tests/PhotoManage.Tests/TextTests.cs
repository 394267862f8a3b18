/*
 * Checks L under English and Lithuanian, and the AiModel install check by file sizes. Each test
 * restores the shared state in a finally block: L goes back to "lt" and the model folder is
 * removed.
 */
using System.IO;
using Xunit;

namespace PhotoManage.Tests;

public class TextTests
{
    [Fact]
    public void T_And_F_TranslateInEnglishAndKeepLithuanian()
    {
        try
        {
            L.Init("en");
            Assert.Equal("Photos", L.T("Nuotraukos"));
            Assert.Equal("Items: 1,234 · 5 MB", L.F("Elementai: {0:N0} · {1}", 1234, "5 MB"));
            // A key with no translation comes back unchanged.
            Assert.Equal("Nėra tokio rakto", L.T("Nėra tokio rakto"));

            L.Init("lt");
            Assert.Equal("Nuotraukos", L.T("Nuotraukos"));
            // Lithuanian number formatting groups thousands with a no-break space.
            Assert.Equal("Elementai: 1\u00a0234 · 5 MB", L.F("Elementai: {0:N0} · {1}", 1234, "5 MB"));
        }
        finally { L.Init("lt"); }
    }

    [Fact]
    public void AiModel_IsInstalled_OnlyWhenEveryFileHasItsSize()
    {
        Directory.CreateDirectory(AiModel.Dir);
        try
        {
            Assert.False(AiModel.IsInstalled);
            foreach (var f in AiModel.Files)
                using (var s = File.Create(Path.Combine(AiModel.Dir, f.Local))) s.SetLength(f.Size);
            Assert.True(AiModel.IsInstalled);

            // One byte short on the last file is enough to make the model count as not installed.
            using (var s = File.OpenWrite(Path.Combine(AiModel.Dir, AiModel.Files[^1].Local))) s.SetLength(AiModel.Files[^1].Size - 1);
            Assert.False(AiModel.IsInstalled);
        }
        finally { AiModel.Remove(); }
    }
}
