/*
 * Keeps the bearer token for the local MCP service in a file under the data directory. The file is
 * read fresh on every access, so a token generated or cleared elsewhere in the app applies to the
 * next request. A shared lock orders reads, writes and deletes within this process. IsAuthorized
 * is the per-request check; while there is no token file, or only a blank one, every request
 * passes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// 本机 MCP 服务的 Bearer 令牌：生成后保存在数据目录 mcp_token.txt（跨次启动保留），
    /// 有令牌时外部客户端须带 "Authorization: Bearer &lt;token&gt;"；清除后关闭鉴权。
    /// </summary>
    public static class McpAuth
    {
        private static readonly object _lock = new();
        private static string TokenPath => DataDirConfig.GetPath("mcp_token.txt");

        /// <summary>当前令牌；未启用时为 null</summary>
        public static string? CurrentToken
        {
            get
            {
                lock (_lock)
                {
                    try
                    {
                        if (!File.Exists(TokenPath)) return null;
                        // Surrounding whitespace is trimmed, so a file holding only whitespace
                        // counts as no token.
                        var token = File.ReadAllText(TokenPath).Trim();
                        return token.Length == 0 ? null : token;
                    }
                    catch (IOException) { return null; }
                }
            }
        }

        public static bool IsEnabled => CurrentToken != null;

        /// <summary>生成新令牌（替换旧的）并保存</summary>
        public static string Generate()
        {
            // 32 random bytes encode to 44 Base64 characters, one of them padding. Dropping the
            // padding and replacing + and / with - and _ leaves a 43-character URL-safe token.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
                File.WriteAllText(TokenPath, token);
            }
            return token;
        }

        public static void Clear()
        {
            lock (_lock)
            {
                if (File.Exists(TokenPath)) File.Delete(TokenPath);
            }
        }

        /// <summary>未启用鉴权时放行；启用时 Authorization 头须为 "Bearer 当前令牌"</summary>
        public static bool IsAuthorized(string? authorizationHeader)
        {
            var token = CurrentToken;
            if (token == null) return true;
            // The "Bearer" scheme word is matched case-insensitively, and the token after it is
            // trimmed before comparison.
            const string prefix = "Bearer ";
            if (authorizationHeader == null || !authorizationHeader.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            var given = Encoding.UTF8.GetBytes(authorizationHeader[prefix.Length..].Trim());
            // FixedTimeEquals compares the bytes in time that doesn't depend on where they differ,
            // and it returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(token));
        }
    }
}
