/*
 * Sideloads a browser extension for the current user. Install copies the bundled extension folder
 * from the application directory into a per-user local folder and injects a persisted RSA public
 * key into its manifest. It then derives the matching 32-letter extension ID from that key and
 * registers the folder under that ID in two browsers' HKCU extension keys. The key file in the
 * target folder ties these steps together: IsInstalled checks for it, Install reuses it so the ID
 * stays the same across reinstalls, and Uninstall reads it back to rebuild the ID and delete the
 * registry entries.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Diagnostics;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 浏览器扩展自动安装器
/// 支持 Chrome / Edge 开发模式侧载
/// 使用持久化的 RSA 密钥生成确定性 ID，注册 HKCU 注册表启用 External Extensions
/// </summary>
public static class BrowserExtensionInstaller
{
    // 扩展源文件目录（与应用 EXE 同目录下的 BrowserExtension 文件夹）
    private static readonly string ExtensionSourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserExtension");

    // 扩展目标目录（持久化到 %LOCALAPPDATA%\LiaoWangTa\BrowserExtension）
    private static readonly string ExtensionTargetDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LiaoWangTa", "BrowserExtension");

    // 密钥文件（保存 RSA 私钥，确保扩展 ID 不变）
    private static readonly string KeyFilePath = Path.Combine(ExtensionTargetDir, ".extension_key");

    /// <summary>
    /// 检查扩展是否已安装
    /// </summary>
    public static bool IsInstalled()
    {
        // 检查密钥文件、目标目录和 manifest.json 是否都存在
        bool keyExists = File.Exists(KeyFilePath);
        // Installed means all three exist, so a copied folder without its key file or manifest
        // counts as not installed.
        bool dirExists = Directory.Exists(ExtensionTargetDir);
        bool manifestExists = File.Exists(Path.Combine(ExtensionTargetDir, "manifest.json"));
        return keyExists && dirExists && manifestExists;
    }

    /// <summary>
    /// 安装扩展到本地目录并写入浏览器注册表
    /// 返回 (success, message)
    /// </summary>
    public static (bool success, string message) Install()
    {
        try
        {
            // 1. 检查源目录存在
            if (!Directory.Exists(ExtensionSourceDir))
                return (false, $"未找到扩展源目录:\n{ExtensionSourceDir}");

            // 2. 生成或加载稳定的 RSA 密钥对
            var (privateKey, publicKey) = LoadOrGenerateKey();
            // The key has to come first because the ID is derived from the public key, and the
            // same key is injected into the copied manifest so the extension gets the same ID the
            // registry entries use.
            var extensionId = ComputeExtensionId(publicKey);

            // 3. 复制扩展文件到目标目录
            CopyExtensionFiles(publicKey);

            // 4. 写入 Chrome + Edge 注册表
            WriteRegistryForBrowser("Google\\Chrome", extensionId);
            WriteRegistryForBrowser("Microsoft\\Edge", extensionId);

            // 5. 打开扩展所在文件夹 + 复制 Chrome 扩展页 URL 到剪贴板
            OpenExtensionsPage();

            return (true,
                "扩展文件已就绪！\n\n" +
                "安装步骤（仅需一次）：\n" +
                "① 在 Chrome 地址栏粘贴 chrome://extensions（已复制到剪贴板）并回车\n" +
                "② 在页面右上角，开启「开发者模式」\n" +
                $"③ 将已打开的文件夹中的「BrowserExtension」文件夹，拖拽到扩展页面\n" +
                $"④ 扩展「瞭望塔科研」出现在列表中，即安装成功\n\n" +
                $"扩展目录: {ExtensionTargetDir}");
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, such as an unparsable key file or a failed copy
            // or registry write, becomes a false result carrying its message instead of being
            // thrown.
            return (false, $"安装失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 卸载：清除注册表
    /// </summary>
    public static void Uninstall()
    {
        // Only registry entries are removed, while the extension folder and key file stay on disk.
        // Without a key file nothing is deleted, because the ID cannot be rebuilt. Read or parse
        // errors are swallowed, so this never throws.
        try
        {
            // 读取 ID（如果密钥文件存在）
            if (File.Exists(KeyFilePath))
            {
                var keyData = JsonSerializer.Deserialize<KeyData>(File.ReadAllText(KeyFilePath));
                if (keyData != null)
                {
                    var extId = ComputeExtensionId(keyData.PublicKey);
                    DeleteRegistryKey($@"SOFTWARE\Google\Chrome\Extensions\{extId}");
                    DeleteRegistryKey($@"SOFTWARE\Microsoft\Edge\Extensions\{extId}");
                }
            }
        }
        catch { }
    }

    // ========== 内部方法 ==========

    private static (string privateKey, string publicKey) LoadOrGenerateKey()
    {
        Directory.CreateDirectory(ExtensionTargetDir);

        if (File.Exists(KeyFilePath))
        {
            var raw = File.ReadAllText(KeyFilePath);
            var keyData = JsonSerializer.Deserialize<KeyData>(raw);
            // A key file with a blank public key is treated as absent and overwritten below with a
            // new pair. A missing private key comes back as an empty string.
            if (keyData != null && !string.IsNullOrWhiteSpace(keyData.PublicKey))
                return (keyData.PrivateKey ?? "", keyData.PublicKey);
        }

        // 生成新的 RSA 2048 密钥对
        using var rsa = RSA.Create(2048);
        // Both halves are stored as Base64 of their PKCS#1 DER encodings. The public half is what
        // ComputeExtensionId hashes and what goes into the manifest's key field.
        var privB64 = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
        var pubB64 = Convert.ToBase64String(rsa.ExportRSAPublicKey());

        var keyJson = JsonSerializer.Serialize(new KeyData
        {
            PrivateKey = privB64,
            PublicKey = pubB64
        });
        // Once this file exists, every later Install and Uninstall derives the same ID from it.
        File.WriteAllText(KeyFilePath, keyJson);

        return (privB64, pubB64);
    }

    /// <summary>
    /// 从 RSA 公钥计算 32 字符的扩展 ID（sha256 前 16 字节 → a-p 编码）
    /// </summary>
    public static string ComputeExtensionId(string base64PublicKey)
    {
        // The decoded key bytes are hashed with SHA-256 and the first 16 bytes are kept. Each byte
        // yields two letters, high nibble then low nibble, each mapped from 0–15 onto 'a'–'p'.
        // Example: hash byte 0x3F gives 'a'+3 = 'd' and 'a'+15 = 'p', so "dp". Invalid Base64
        // throws FormatException.
        var pubKeyDer = Convert.FromBase64String(base64PublicKey);
        var hash = SHA256.HashData(pubKeyDer);
        var chars = new char[32];
        for (int i = 0; i < 16; i++)
        {
            chars[i * 2] = (char)('a' + (hash[i] >> 4));
            chars[i * 2 + 1] = (char)('a' + (hash[i] & 0x0F));
        }
        return new string(chars);
    }

    /// <summary>
    /// Only the top-level files of the source folder are copied, overwriting existing ones;
    /// subfolders are not copied. Markdown files are skipped, and the manifest is rewritten rather
    /// than copied.
    /// </summary>
    private static void CopyExtensionFiles(string publicKey)
    {
        Directory.CreateDirectory(ExtensionTargetDir);
        var sourceDir = new DirectoryInfo(ExtensionSourceDir);

        foreach (var file in sourceDir.GetFiles())
        {
            var destFile = Path.Combine(ExtensionTargetDir, file.Name);
            // 跳过 .md 文件
            if (file.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                continue;

            // manifest.json 特殊处理：注入 key
            if (file.Name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                var manifestText = File.ReadAllText(file.FullName);
                var manifestJson = JsonSerializer.Deserialize<JsonElement>(manifestText);
                var updated = InjectKeyIntoManifest(manifestJson, publicKey);
                File.WriteAllText(destFile, updated);
            }
            else
            {
                file.CopyTo(destFile, overwrite: true);
            }
        }
    }

    /// <summary>
    /// The manifest is rebuilt with "key" as its first property, followed by every other top-level
    /// property in its original order. A key already present in the source is dropped, so the
    /// injected one replaces it.
    /// </summary>
    private static string InjectKeyIntoManifest(JsonElement manifest, string publicKey)
    {
        // 克隆原始 JSON 并注入 key（不用 Deserialize<Dictionary> 避免类型不匹配导致 InvalidCastException）
        using var originalJson = JsonDocument.Parse(manifest.GetRawText());
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("key", publicKey);
        foreach (var prop in originalJson.RootElement.EnumerateObject())
        {
            if (prop.Name != "key")
                prop.WriteTo(writer);
        }
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The clipboard is set through the dispatcher because it must be set on the UI thread, and the
    /// step is skipped when no application is running. Failures of either step are ignored so they
    /// cannot fail the install.
    /// </summary>
    private static void OpenExtensionsPage()
    {
        // 复制 URL 到剪贴板（无需跳转，直接从资源管理器拖入扩展页）
        try { System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText("chrome://extensions")); } catch { }
        // 打开扩展所在文件夹，方便拖放
        try { Process.Start(new ProcessStartInfo("explorer.exe", ExtensionTargetDir) { UseShellExecute = false }); }
        catch { }
    }

    private static void WriteRegistryForBrowser(string browserPath, string extensionId)
    {
        var subkeyPath = $@"SOFTWARE\{browserPath}\Extensions\{extensionId}";

        // CreateSubKey opens the key if it already exists, so reinstalling rewrites path and
        // version in place.
        using var key = Registry.CurrentUser.CreateSubKey(subkeyPath);
        key?.SetValue("path", ExtensionTargetDir);
        key?.SetValue("version", "1.0");
        // 不设 update_url（侧载开发模式）
    }

    private static void DeleteRegistryKey(string subkey)
    {
        // DeleteSubKey throws when the key is missing, so swallowing the error makes deleting an
        // absent entry a no-op.
        try { Registry.CurrentUser.DeleteSubKey(subkey); }
        catch { }
    }

    /// <summary>
    /// This is the shape of the JSON key file. PublicKey defaults to empty, so a file lacking it
    /// fails the blank check in LoadOrGenerateKey.
    /// </summary>
    private class KeyData
    {
        public string? PrivateKey { get; set; }
        public string PublicKey { get; set; } = "";
    }
}
