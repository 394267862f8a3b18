using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Markup;
using Microsoft.Data.Sqlite;

namespace PhotoManage;

/// Išverstų pranešimų žodynas: raktas – pranešimo tekstas LIETUVIŲ kalba (pats
/// kodas tebėra lietuvių kalba), reikšmė – vertimas. Jei anglų žodyne rakto nėra,
/// rodomas lietuviškas tekstas – komponentai neliks tušti.
public static class L
{
    public static string Lang { get; private set; } = "lt";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("lt-LT");
    public static bool En => Lang == "en";

    public static string LangFile => Path.Combine(Db.Dir, "lang.txt");

    /// forced – nustatymuose pasirinkta kalba ("lt" / "en"); null – pagal failą arba OS.
    public static void Init(string? forced = null)
    {
        var saved = forced;
        if (saved == null)
        {
            try { saved = File.ReadAllText(LangFile).Trim(); } catch { }
        }
        // Anything other than "lt" or "en", including a missing or unreadable file, falls back to
        // the OS UI language; only Lithuanian keeps "lt", every other language gets "en".
        if (saved != "lt" && saved != "en")
            saved = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "lt" ? "lt" : "en";
        Lang = saved;
        Culture = CultureInfo.GetCultureInfo(saved == "lt" ? "lt-LT" : "en-GB");
        // Datos ir skaitiniai formatai – pagal pasirinktą kalbą:
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
    }

    public static void Save(string lang) { try { File.WriteAllText(LangFile, lang); } catch { } }

    /// Raktas lietuviškas, anglų vertimas – lentelėje Strings. Trūkstamas anglų
    /// vertimas rašomas į žurnalą ir rodomas lietuviškai.
    public static string T(string lt)
    {
        // Lithuanian text is the key itself, so in "lt" mode no lookup happens.
        if (!En || string.IsNullOrEmpty(lt)) return lt;
        if (Strings.En.TryGetValue(lt, out var en)) return en;
        // Each missing key is logged once per run; the lock guards the set because T can be called
        // from several threads.
        lock (Missing) if (Missing.Add(lt)) Db.Log("missing English: " + lt);
        return lt;
    }

    private static readonly HashSet<string> Missing = new();

    /// Formatuojamas vertimas (šablone – "{0}", "{1}"...).
    public static string F(string ltFormat, params object[] args)
        => string.Format(Culture, T(ltFormat), args);
}

/// XAML naudojimas: {l:T Nustatymai}
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    public TExtension(string text) => Text = text;
    public string Text { get; set; }
    /// <summary>
    /// Resolved once when XAML loads, so a language change shows only in windows created
    /// afterwards.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Text);
}
