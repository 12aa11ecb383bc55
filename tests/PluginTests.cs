// Runs the example as the README starts it: in a fresh folder, after its settings are written, on speech made by flite.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Each test runs the example as its own process in a new temporary folder, with a [General]
/// settings block written first and flite's speech piped in, then counts AudioSource.Play lines in
/// the printed log.
/// </summary>
public class PluginTests
{
    static (string log, string config) Run(string settings, string words, string state = "moon")
    {
        string folder = Directory.CreateTempSubdirectory().FullName, wav = Path.Combine(folder, "speech.wav");
        string config = Path.Combine(folder, "BepInEx", "config", "gallanex.taltetec.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[General]\n" + settings + "\n");
        Process.Start("flite", new[] { "-voice", "slt", "-t", words, "-o", wav }).WaitForExit();
        // Six seconds of frames; the WAV goes in whole, so its header is read as samples too.
        using var example = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "6", state })
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true });
        using (var input = File.OpenRead(wav)) input.CopyTo(example.StandardInput.BaseStream);
        // Once input is closed, the stub microphone hears silence, which lets the last utterance
        // end.
        example.StandardInput.Close();
        return (example.StandardOutput.ReadToEnd(), config);
    }

    static int Plays(string log) => Regex.Matches(log, "AudioSource.Play").Count;

    [Fact]
    public void FirstStartWritesTheSevenSettingsAndUsesTheFilesValue()
    {
        // Under the default keywords "hello world" plays nothing, as AKeywordPlaysOnce expects, so
        // the one play here comes from the file's value.
        var (log, config) = Run("Keywords = hell", "hello world");
        Assert.Equal(1, Plays(log));
        Assert.Equal(7, Regex.Matches(File.ReadAllText(config), @"^\w+ = ", RegexOptions.Multiline).Count);
    }

    [Theory]
    [InlineData("barnaby", 1)]
    [InlineData("hello world", 0)]
    public void AKeywordPlaysOnce(string words, int plays)
    {
        string log = Run("", words).log;
        // Shows the words were recognized as spoken, so a wrong play count is not just a
        // recognition miss.
        Assert.Contains($"[Vosk] \"{words}\"", log);
        Assert.Equal(plays, Plays(log));
    }

    [Theory]
    [InlineData(1, "menu", 0)]
    [InlineData(2, "ship", 0)]
    [InlineData(0, "menu", 1)]
    public void GameConditionChoosesWhereItPlays(int condition, string state, int plays) =>
        Assert.Equal(plays, Plays(Run("GameCondition = " + condition, "barnaby", state).log));

    [Theory]
    [InlineData(100, false)]
    [InlineData(0, true)]
    public void CooldownHoldsBackRepeatedWords(int cooldown, bool many)
    {
        int plays = Plays(Run("TriggerOnSentenceEnd = false\nCooldownSeconds = " + cooldown, "barnaby, barnaby, barnaby").log);
        // At 100 seconds only the first of the three repeats may play; at 0, more than one must.
        Assert.True(many ? plays > 1 : plays == 1, plays + " plays");
    }
}
