/*
 * Checks two helpers. MediaFolders.WhyNotAName returns null only for names Windows accepts,
 * refusing empty names, slashes, trailing dots and reserved device names. CrashGuard.Append moves
 * a full log aside to its ".old" file before writing.
 */
using System.IO;

public class FoundationTests
{
    [Theory]
    [InlineData("clip 01", true)]
    [InlineData("", false)]
    [InlineData("a/b", false)]
    [InlineData("ends.", false)]
    [InlineData("nul.txt", false)]
    public void WhyNotANameRefusesWhatWindowsCannotName(string name, bool fine) =>
        Assert.Equal(fine, MediaFolders.WhyNotAName(name) is null);

    [Fact]
    public void LogRollsOverToTheOlderFile()
    {
        using var temp = new TempFolder();
        var log = temp.File("axi.log");
        // Filling the log to 10 bytes short of MaxLogBytes makes the next append overflow it,
        // which forces the rollover.
        File.WriteAllText(log, new string('x', (int)CrashGuard.MaxLogBytes - 10));

        CrashGuard.Append(log, "first after rollover");
        var older = CrashGuard.OlderLogPath(log);
        Assert.Equal(temp.File("axi.old.log"), older);
        Assert.StartsWith("xxxx", File.ReadAllText(older));
        Assert.Contains("first after rollover", File.ReadAllText(log));
        Assert.DoesNotContain("xxxx", File.ReadAllText(log));

        CrashGuard.Append(log, "second");
        Assert.Equal(2, File.ReadAllLines(log).Length);
    }
}
