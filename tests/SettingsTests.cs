using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaRia.Tests;

/// <summary>
/// Holds a registry value for a test: Set changes it, Dispose puts back what was there before.
/// </summary>
sealed class SavedValue : IDisposable
{
    readonly RegistryKey mHive;
    readonly string mPath;
    readonly string mName;
    readonly object? mBefore;

    public SavedValue(RegistryKey hive, string path, string name)
    {
        mHive = hive;
        mPath = path;
        mName = name;
        using var key = hive.OpenSubKey(path);
        mBefore = key?.GetValue(name);
    }

    public static readonly string SettingsPath = @"Software\Velvodor\" + AppInfo.getAppName();

    public static SavedValue Setting(string name) => new SavedValue(Registry.CurrentUser, SettingsPath, name);

    public void Set(object? value)
    {
        using var key = mHive.CreateSubKey(mPath);
        if (value == null) key.DeleteValue(mName, false);
        else key.SetValue(mName, value);
    }

    public void Dispose() => Set(mBefore);
}

public class SettingsTests
{
    [Fact]
    public void CheckCustomUriTurnsInfiniTalkIntoOn()
    {
        using var infiniTalk = SavedValue.Setting("InfiniTalk");
        infiniTalk.Set(0);

        var request = "InfiniTalk?tel=0312345678";
        MellaniaCTICap.checkCustomUri(ref request);
        Assert.Equal("on?tel=0312345678", request);
        Assert.Equal(1, Settings.InfiniTalk);

        infiniTalk.Set(0);
        foreach (var other in new[] { "Biztel?tel=1", "InfiniTalk" })
        {
            var unchanged = other;
            MellaniaCTICap.checkCustomUri(ref unchanged);
            Assert.Equal(other, unchanged);
        }
        Assert.Equal(0, Settings.InfiniTalk);
    }

    [Fact]
    public void ScreenPositionsAreStoredAsScaledFractionsWithDefaults()
    {
        using var mellaniaX = SavedValue.Setting("MellaniaX");
        Settings.MellaniaX = 0.25f;
        Assert.Equal(0.25f, Settings.MellaniaX);

        mellaniaX.Set(null);
        Assert.Equal(0.9f, Settings.MellaniaX, 5);
    }

    [Fact]
    public void HardPhoneIsOnForAnyNonZeroValue()
    {
        using var hardPhone = SavedValue.Setting("HardPhone");
        hardPhone.Set(2);
        Assert.True(Settings.HardPhone);
        hardPhone.Set(0);
        Assert.False(Settings.HardPhone);
    }

    [Fact]
    public void DeleteSilentRemovesSilent()
    {
        using var silent = SavedValue.Setting("Silent");
        silent.Set(1);
        Assert.Equal(1, Settings.silent);

        Settings.deleteSilent();
        using var key = Registry.CurrentUser.OpenSubKey(SavedValue.SettingsPath);
        Assert.Null(key!.GetValue("Silent"));
    }

    [Fact]
    public void DistributorIsReadFromTheMachineHive()
    {
        using var user = SavedValue.Setting("Distributor");
        using var machine = new SavedValue(Registry.LocalMachine, SavedValue.SettingsPath, "Distributor");
        user.Set(1);
        machine.Set(null);
        Assert.Equal(0, Settings.distributorExists);

        machine.Set(1);
        Assert.Equal(1, Settings.distributorExists);
    }

    [Fact]
    public void UserAgentIsOverriddenFromTheLorlaRiaKey()
    {
        using var userAgent = new SavedValue(Registry.CurrentUser, AppInfo.getRegistryPathForTest(), "userAgent");
        userAgent.Set("TestAgent/1.0");
        Assert.Equal("TestAgent/1.0", AppInfo.getUserAgent());

        userAgent.Set(null);
        Assert.Equal("MelmeLixAI", AppInfo.getUserAgent());
    }

    [Fact]
    public void CustumUriCommandIsTheRegisteredOpenCommand()
    {
        using var command = new SavedValue(Registry.CurrentUser, @"Software\Classes\melmelix-ai-capture\shell\open\command", "");
        command.Set("\"CustomUri.exe\" \"%1\"");
        Assert.Equal("\"CustomUri.exe\" \"%1\"", AppInfo.getCustumUriCommand());

        command.Set(null);
        Assert.Equal("", AppInfo.getCustumUriCommand());
    }

    [Fact]
    public void InitLogKeepsTheNewest20Logs()
    {
        var folder = AppInfo.getDataPath();
        var old = Enumerable.Range(0, 25).Select(i => Path.Combine(folder, $"19990101-0000{i:00}-000h.log")).ToArray();
        try
        {
            foreach (var file in old) File.WriteAllText(file, "");

            Log.initLog();

            Assert.Equal(20, Directory.GetFiles(folder, "*.log").Length);
            Assert.All(old.Take(5), file => Assert.False(File.Exists(file)));
        }
        finally
        {
            foreach (var file in old) File.Delete(file);
        }
    }

    [Fact]
    public void LogDropsTheLineWhileAnotherThreadHoldsTheLog()
    {
        var log = (Mutex)typeof(Log).GetField("sMutex", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        using var held = new ManualResetEventSlim();
        using var done = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            log.WaitOne();
            held.Set();
            done.Wait();
            log.ReleaseMutex();
        });
        holder.Start();
        held.Wait();
        try
        {
            Log.WriteLine("dropped");
            Log.WriteLineDetail("dropped");
            Log.restartDetail();
        }
        finally
        {
            done.Set();
            holder.Join();
        }
    }
}
