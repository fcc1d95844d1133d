using System;
using System.IO;
using LoggingSystem;
using Xunit;

public class LogTests
{
    [Fact]
    public void WritesStampedLinesAndExceptions()
    {
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        var logFile = Environment.CurrentDirectory + "\\log\\" + "\\Dali-log.txt";

        Log.WriteLine("Selected Files");
        Log.WriteLine(new IOException("device not ready"));

        var text = File.ReadAllText(logFile);
        Assert.Matches(@"\[\d\d/\d\d/\d\d \d\d:\d\d:\d\d\] Selected Files", text);
        Assert.Matches(@"\[\d\d/\d\d/\d\d \d\d:\d\d:\d\d\] Exception caught!: device not ready", text);
    }
}
