/*
 * Tests the plugin's start-up output, its machine-id file and its licence check. The first test
 * redirects the console and the current directory, runs Initialize and then GenerateMachineId, and
 * compares the saved file with LicenseGuard.BuildMachineIdJson. The second checks the refusal when
 * license.key is missing, then writes a hand-made key and expects that to be refused too.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using AutoBeam.Cad;
using Xunit;

namespace AutoBeam.Tests;

public class CommandsTests
{
    [Fact]
    public void Initialize_prints_the_banner_and_BULIANG_MID_writes_the_machine_id_and_prints_its_path()
    {
        using var drawing = new TestDrawing();
        var output = new StringWriter();
        // Console output and the current directory are shared by the whole process, so both are
        // saved here and restored in finally, even if a command throws.
        var console = Console.Out;
        var directory = Environment.CurrentDirectory;
        Console.SetOut(output);
        Environment.CurrentDirectory = drawing.Folder;
        try
        {
            var commands = new Commands();
            commands.Initialize();
            commands.GenerateMachineId();
        }
        finally
        {
            Console.SetOut(console);
            Environment.CurrentDirectory = directory;
        }

        Assert.Contains("自动布梁插件已加载。", output.ToString());
        var saved = Regex.Match(output.ToString(), "V3 机器码已保存: (.+)").Groups[1].Value.Trim();
        // Path.Combine keeps the printed path unchanged when it is absolute; otherwise it resolves
        // the path against the drawing folder, which was the current directory during the run.
        var json = File.ReadAllText(Path.Combine(drawing.Folder, saved));
        Assert.Equal(LicenseGuard.BuildMachineIdJson(), json);
        Assert.Contains("\"version\":\"V3\"", json);
        Assert.Contains("\"app_id\":\"YOUR_APP_ID\"", json);
    }

    [Fact]
    public void Licence_check_refuses_without_a_key_and_refuses_a_key_written_by_hand()
    {
        var missing = LicenseGuard.GetLicenseStatus();
        Assert.False(missing.IsValid);
        Assert.Contains("未找到授权文件 license.key", missing.Message);
        Assert.Contains("BULIANG_MID", missing.BuildDetailMessage());
        Assert.False(LicenseGuard.IsLicensed(out var message));
        Assert.Equal(missing.Message, message);

        var keyPath = Path.Combine(Path.GetDirectoryName(typeof(LicenseGuard).Assembly.Location)!, "license.key");
        // The key is a Base64 payload, a dot, then a Base64 block made up by the test rather than
        // signed.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseGuard.BuildMachineIdJson() + " expire=2099-12-31"));
        File.WriteAllText(keyPath, payload + "." + Convert.ToBase64String(new byte[256]));
        try
        {
            var forged = LicenseGuard.GetLicenseStatus();
            Assert.False(forged.IsValid);
            Assert.Contains("授权文件无效", forged.Message);
            Assert.False(LicenseGuard.IsLicensed(out _));
        }
        finally
        {
            // Deleting the key keeps the not-found case in the first half true for later runs.
            File.Delete(keyPath);
        }
    }
}
