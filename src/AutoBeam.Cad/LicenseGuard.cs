/*
 * Checks whether a signed license file exists for this machine and this app, and builds the
 * machine-id JSON that a user sends to request one. GetLicenseStatus takes the first existing file
 * among the two search paths and reads it. VerifyLicenseKey then checks an RSA signature over its
 * payload and requires both the app id and this machine's code inside the payload. IsLicensed only
 * unpacks that status into a bool and a message. The same hashed machine code appears in both the
 * request JSON and the check, so a license issued for one machine code fails on any other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AutoBeam.Cad;

public sealed class LicenseStatus
{
    public LicenseStatus(bool isValid, string message)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }
    public string Message { get; }
    public bool ShouldWarnRenewal { get; }

    public string BuildDetailMessage() => $"授权状态：{(IsValid ? "已授权" : "未授权")}\n{Message}";
}

/// <summary>
/// 授权校验：license.key 放 DLL 同目录，也兼容 C:\license.key。
/// 授权文件须由厂商私钥签名，此处用厂商公钥校验；本项目不持有厂商公钥（占位，同 YOUR_APP_ID），任何授权文件都校验不通过。
/// </summary>
public static class LicenseGuard
{
    private const string AppId = "YOUR_APP_ID";
    private const string VendorPublicKeyXml = "YOUR_PUBLIC_KEY";

    public static string BuildMachineIdJson()
    {
        // The machine_code here is the same value that VerifyLicenseKey later looks for in the
        // license content, so a license must be issued for exactly this code.
        return "{\"version\":\"V3\",\"app_id\":\"" + AppId + "\",\"machine_code\":\"" + BuildMachineCode() + "\"}";
    }

    public static LicenseStatus GetLicenseStatus()
    {
        var paths = GetLicensePaths();
        // The first path that exists wins, so a license.key beside the DLL hides C:\license.key
        // even when the one beside the DLL is invalid.
        var path = paths.FirstOrDefault(File.Exists);
        if (path == null)
        {
            return new LicenseStatus(false, "未找到授权文件 license.key，已查找：" + string.Join("、", paths) + "。请运行 BULIANG_MID 生成机器码并申请授权。");
        }

        return VerifyLicenseKey(File.ReadAllText(path))
            ? new LicenseStatus(true, "授权有效：" + path)
            : new LicenseStatus(false, "授权文件无效：" + path + "。签名校验未通过，请运行 BULIANG_MID 重新生成机器码并申请授权。");
    }

    public static bool IsLicensed(out string message)
    {
        var status = GetLicenseStatus();
        message = status.Message;
        return status.IsValid;
    }

    private static IReadOnlyList<string> GetLicensePaths()
    {
        // If this gives null, the empty directory makes the first path the bare relative name
        // license.key.
        var directory = Path.GetDirectoryName(typeof(LicenseGuard).Assembly.Location) ?? string.Empty;
        return new[] { Path.Combine(directory, "license.key"), "C:\\license.key" };
    }

    private static string BuildMachineCode()
    {
        // Any change of computer name, user name or OS version string yields a different code, so
        // another user on the same computer does not match.
        var source = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        // Only the first 16 of SHA-256's 32 bytes are kept, which gives 32 uppercase hex
        // characters.
        return string.Concat(hash.Take(16).Select(x => x.ToString("X2")));
    }

    // license.key：Base64(授权内容).Base64(签名)，授权内容须含本机机器码和 APP_ID。
    private static bool VerifyLicenseKey(string text)
    {
        try
        {
            // Trim removes surrounding whitespace such as a trailing newline; exactly one dot must
            // separate the two parts, and any other count is rejected.
            var parts = text.Trim().Split('.');
            if (parts.Length != 2)
            {
                return false;
            }

            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            var content = Encoding.UTF8.GetString(payload);
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(VendorPublicKeyXml);
            // The signature is checked over the raw payload bytes, not over the decoded text; the
            // app id and the machine code are then matched as substrings anywhere in the content.
            return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)
                && content.Contains(AppId)
                && content.Contains(BuildMachineCode());
        }
        catch (Exception)
        {
            // Bad Base64, a key that fails to load, or any other exception inside the try makes
            // the file count as invalid instead of raising an error.
            return false;
        }
    }
}
