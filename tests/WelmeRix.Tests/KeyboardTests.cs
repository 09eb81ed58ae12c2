using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using WelmeRix.Helpers;
using Xunit;

/// <summary>
/// The on-screen keyboard helper with a stand-in keyboard, a shell script. The helper's own keyboard
/// paths are Windows paths that Mono can't start, so the start is checked on the helper's RunProcess.
/// </summary>
public class KeyboardTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welmerix-keyboard-" + Guid.NewGuid().ToString("N"));

    public KeyboardTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AKeyboardThatKeepsRunningCountsAsStarted()
    {
        var keyboard = Path.Combine(_folder, "keyboard");
        File.WriteAllText(keyboard, "#!/bin/sh\nexec sleep 3\n");
        Process.Start("chmod", "+x " + keyboard).WaitForExit();
        var runProcess = typeof(Keyboard).GetMethod("RunProcess", BindingFlags.NonPublic | BindingFlags.Static);

        Assert.True((bool)runProcess.Invoke(null, new object[] { keyboard }));
    }
}
