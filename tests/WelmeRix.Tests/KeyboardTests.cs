using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using WelmeRix.Helpers;
using Xunit;

/// <summary>
/// The on-screen keyboard helper with stand-in keyboards: a shell script, and copies of sleep named
/// like keyboard processes. The helper's own keyboard paths are Windows paths that Mono can't start,
/// so the start is checked on the helper's RunProcess.
/// </summary>
public class KeyboardTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welmerix-keyboard-" + Guid.NewGuid().ToString("N"));

    public KeyboardTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    private Process Run(string name)
    {
        var path = Path.Combine(_folder, name);
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "30");
    }

    [Fact]
    public void AKeyboardThatKeepsRunningCountsAsStarted()
    {
        var keyboard = Path.Combine(_folder, "keyboard");
        File.WriteAllText(keyboard, "#!/bin/sh\nexec sleep 3\n");
        Process.Start("chmod", "+x " + keyboard).WaitForExit();
        var runProcess = typeof(Keyboard).GetMethod("RunProcess", BindingFlags.NonPublic | BindingFlags.Static);

        Assert.True((bool)runProcess.Invoke(null, new object[] { keyboard }));
    }

    [Fact]
    public void ClosingTheKeyboardLeavesProcessesThatOnlyContainItsName()
    {
        var keyboard = Run("osk");
        var other = Run("kiosk");
        try
        {
            Thread.Sleep(200);
            Keyboard.CloseOsk();

            Assert.True(keyboard.WaitForExit(5000));
            Assert.False(other.HasExited);
        }
        finally
        {
            if (!keyboard.HasExited) keyboard.Kill();
            if (!other.HasExited) other.Kill();
        }
    }
}
