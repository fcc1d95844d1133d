/*
 * Tests the static Log class through the file system. The test moves the working directory to a
 * fresh temporary folder and seeds an oversized log beside today's rotated file. It then logs a
 * message, an exception and 2000 lines from two threads, and reads both files back.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using LoggingSystem;
using Xunit;

public class LogTests
{
    [Fact]
    public void WritesStampedLinesAndExceptions()
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        var logDir = Environment.CurrentDirectory + "\\log\\";
        var logFile = logDir + "\\Dali-log.txt";
        // A log over 1 MB, on a day that already has a rotated file.
        var rotated = logDir + "Dali-log-" + DateTime.Now.ToString("dd-MM-yy") + ".txt";
        Directory.CreateDirectory(logDir);
        File.WriteAllText(rotated, "earlier\n");
        // 1048577 is one byte more than 1048576, which is the smallest size that counts as over 1
        // MB.
        File.WriteAllText(logFile, new string('x', 1048577));

        Log.WriteLine("Selected Files");
        Log.WriteLine(new IOException("device not ready"));
        var threads = new[] { new Thread(() => WriteLines("a")), new Thread(() => WriteLines("b")) };
        foreach (var thread in threads) thread.Start();
        foreach (var thread in threads) thread.Join();

        var text = File.ReadAllText(logFile);
        Assert.Matches(@"\[\d\d/\d\d/\d\d \d\d:\d\d:\d\d\] Selected Files", text);
        Assert.Matches(@"\[\d\d/\d\d/\d\d \d\d:\d\d:\d\d\] Exception caught!: device not ready", text);
        // Each thread writes 1000 lines, so the count fails if any write is lost or two writes
        // merge into one match.
        Assert.Equal(2000, Regex.Matches(text, @"\] line [ab]\d+").Count);
        // The oversized content must follow the rotated file's earlier text rather than replace
        // it.
        Assert.StartsWith("earlier\nxxx", File.ReadAllText(rotated));
    }

    private static void WriteLines(string thread)
    {
        for (var i = 0; i < 1000; i++) Log.WriteLine("line " + thread + i);
    }
}
