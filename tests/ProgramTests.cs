using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Xunit;

namespace LorlaRia.Tests;

public class ProgramTests
{
    static readonly string Helper = Path.Combine(LorlaRiaRun.Bin, "helper");

    static string Command(string command) => "{\"type\":\"command\",\"command\":\"" + command + "\"}";

    static string ChangeHardPhone(string microphoneName) => "{\"command\":\"changeHardPhone\",\"microphoneName\":\"" + microphoneName + "\",\"stopTime\":10}";

    [Fact]
    public void AnnouncesItselfPassesOverMalformedLinesAndAborts()
    {
        using var run = new LorlaRiaRun();
        Assert.Equal("{\"type\":\"initialized\",\"systemManufacturer\":\"\",\"systemModel\":\"\"}", run.Initialized);
        var monitor = new[] { "MellaniaCTICapProcess.exe", $"MelmeLixAI {run.Process.Id}" };
        LorlaRiaRun.WaitUntil(() => LorlaRiaRun.ProcessesWith(monitor).Any(), 10, "the monitor did not start");

        run.Send("");
        run.Send("{\"command\":");
        run.Send("{\"command\":\"abort\"}");
        Assert.True(run.Process.WaitForExit(20000), "abort did not end LorlaRia");
        run.Process.WaitForExit();
        Assert.Empty(LorlaRiaRun.ProcessesWith(monitor));
        Assert.DoesNotContain("FATAL", run.Output);
        Assert.Contains("Exception!! at recieve()", run.Log());
    }

    [Fact]
    public void StopsWithoutItsArguments()
    {
        var before = Directory.GetFiles(AppInfo.getDataPath(), "*.log");
        using var process = LorlaRiaRun.Start(LorlaRiaRun.Bin, "", new StringBuilder());
        Assert.True(process.WaitForExit(20000), "LorlaRia did not stop");

        var logs = Directory.GetFiles(AppInfo.getDataPath(), "*.log").Except(before);
        Assert.Contains(logs, log => LorlaRiaRun.Read(log).Contains("NamedPipe(0) Exception: not enough arguments"));
    }

    [Fact]
    public void ExitsWhenItsParentEnds()
    {
        using var parent = Process.Start("sleep", "60");
        using var run = new LorlaRiaRun(parent.Id);
        parent.Kill();
        Assert.True(run.Process.WaitForExit(10000), "LorlaRia outlived its parent");
    }

    [Fact]
    public void ForwardsTheMonitorsLinesAndRestartsIt()
    {
        var feed = Path.Combine(Helper, "MellaniaCTICapProcess.txt");
        File.WriteAllLines(feed, new[] { "callStart", "", "callEnd" });
        try
        {
            using var run = new LorlaRiaRun();
            Assert.Equal(new[] { Command("callStart"), Command("callEnd") }, run.Until("callEnd"));
            Assert.Contains("[Detail]exe:MelmeLixAI " + run.Process.Id, run.Log());

            var monitor = LorlaRiaRun.ProcessesWith("MellaniaCTICapProcess.exe", $"MelmeLixAI {run.Process.Id}");
            Process.GetProcessById(monitor.Single()).Kill();
            Assert.Empty(run.LinesWithin(3));

            Assert.Equal(Command("callStart"), run.Until("callStart", 70).Last());
            Assert.Contains("end MellaniaCTICapThread", run.Log());
        }
        finally
        {
            File.Delete(feed);
        }
    }

    [Fact]
    public void HardPhoneHelperReportsIsReplacedAndStops()
    {
        var feed = Path.Combine(Helper, "HardPhoneProcess.txt");
        File.WriteAllLines(feed, new[] { "uon", "c" });
        using var hardPhone = SavedValue.Setting("HardPhone");
        try
        {
            using var run = new LorlaRiaRun();
            var first = "Mic-" + Guid.NewGuid().ToString("N");
            var second = "Mic-" + Guid.NewGuid().ToString("N");

            hardPhone.Set(1);
            run.Send(ChangeHardPhone(first));
            var lines = run.Until("hardphone");
            Assert.Contains(Command("on"), lines);
            Assert.Equal("{\"type\":\"hardphone\",\"connected\":true}", lines.Last());
            Assert.Single(LorlaRiaRun.ProcessesWith("HardPhoneProcess.exe", first));

            hardPhone.Set(0);
            run.Send(ChangeHardPhone(second));
            lines = run.Until("hardphone");
            Assert.DoesNotContain(Command("on"), lines);
            Assert.Equal("{\"type\":\"hardphone\",\"connected\":true}", lines.Last());
            Assert.Empty(LorlaRiaRun.ProcessesWith("HardPhoneProcess.exe", first));
            Assert.Single(LorlaRiaRun.ProcessesWith("HardPhoneProcess.exe", second));

            run.Send("{\"command\":\"stopHardPhone\"}");
            LorlaRiaRun.WaitUntil(() => !LorlaRiaRun.ProcessesWith("HardPhoneProcess.exe", second).Any(), 5, "stopHardPhone left the helper");
        }
        finally
        {
            File.Delete(feed);
        }
    }

    [Fact]
    public void HardPhoneHelperThatCannotStartReportsDisconnected()
    {
        var bin = Path.Combine(Path.GetTempPath(), "LorlaRia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bin);
        try
        {
            foreach (var file in Directory.GetFiles(LorlaRiaRun.Bin)) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            using var run = new LorlaRiaRun(bin: bin);
            run.Send(ChangeHardPhone("Mic"));
            Assert.Equal("{\"type\":\"hardphone\",\"connected\":false}", run.Until("hardphone").Last());

            run.Send("{\"command\":\"abort\"}");
            Assert.True(run.Process.WaitForExit(20000), "abort did not end LorlaRia");
            run.Process.WaitForExit();
            Assert.DoesNotContain("FATAL", run.Output);
        }
        finally
        {
            Directory.Delete(bin, true);
        }
    }

    [Fact]
    public void CustomUriRequestComesAsCommand()
    {
        using var infiniTalk = SavedValue.Setting("InfiniTalk");
        infiniTalk.Set(0);
        using var run = new LorlaRiaRun();

        using (var client = new NamedPipeClientStream(".", "melmelix-ai-capture", PipeDirection.Out))
        {
            client.Connect(10000);
            using var writer = new StreamWriter(client);
            writer.WriteLine("InfiniTalk?tel=0312345678");
        }
        Assert.Equal(Command("on?tel=0312345678"), run.Until("on?tel").Last());
        Assert.Equal(1, Settings.InfiniTalk);
    }
}
