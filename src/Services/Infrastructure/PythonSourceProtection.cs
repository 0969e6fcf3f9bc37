namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 加密存放的 Python 脚本的路径约定：密文与明文同名，另加 <see cref="EncryptedSuffix"/> 后缀。
/// 本版本不带解密器：明文脚本照常运行，只有密文的脚本会以明确的错误拒绝执行。
/// </summary>
public static class PythonSourceProtection
{
    public const string EncryptedSuffix = ".enc";

    public static bool IsEncryptedPath(string path)
        => path.EndsWith(".py" + EncryptedSuffix, StringComparison.OrdinalIgnoreCase);

    public static string ToEncryptedPath(string plainPath)
        => IsEncryptedPath(plainPath) ? plainPath : plainPath + EncryptedSuffix;

    public static string ToPlainPath(string path)
        => IsEncryptedPath(path) ? path[..^EncryptedSuffix.Length] : path;

    public static void DecryptFile(string encryptedPath, string plainPath)
        => throw new NotSupportedException(
            $"脚本 {Path.GetFileName(encryptedPath)} 以加密形式存放，本版本无法解密运行；请提供明文脚本 {Path.GetFileName(plainPath)}");
}
