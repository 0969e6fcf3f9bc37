using System;
using System.IO;

namespace AcademicPaperAssistant.Services.Agent.Tools
{
    public static class DrawIOTools
    {
        /// <summary>
        /// 保存 DrawIO XML 到项目目录
        /// </summary>
        public static string SaveToProject(string xml, string title)
        {
            // 文件名清理
            string safe = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));
            if (safe.Length > 30) safe = safe.Substring(0, 30);
            // The timestamp only goes down to the second, so two saves with the same title in one
            // second write the same file.
            string filename = $"{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.drawio";

            string wsDir = AcademicPaperAssistant.Services.Features.WorkspaceService.GetWorkspaceDir();
            string projName = AcademicPaperAssistant.Services.Features.WorkspaceService.ActiveProjectName;
            // A blank project name saves to the workspace root.
            string saveDir = !string.IsNullOrWhiteSpace(projName)
                ? Path.Combine(wsDir, projName) : wsDir;
            Directory.CreateDirectory(saveDir);

            string savePath = Path.Combine(saveDir, filename);
            File.WriteAllText(savePath, xml, System.Text.Encoding.UTF8);
            WriteLedger.Record(savePath, "drawio_save");
            return savePath;
        }

        /// <summary>
        /// 编码 XML 为 DrawIO URL 参数（URI 编码 + raw deflate + base64）
        /// </summary>
        public static string EncodeDrawioXml(string xml)
        {
            // draw.io URI-decodes the inflated text, so the XML is URI-encoded first.
            var bytes = System.Text.Encoding.UTF8.GetBytes(Uri.EscapeDataString(xml));
            using var ms = new System.IO.MemoryStream();
            // The stream stays open so the buffer can still be read, and disposing the deflate
            // stream first writes the final compressed block.
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                ds.Write(bytes, 0, bytes.Length);
            // Plain Base64: draw.io reads a #R link with atob, which refuses the URL-safe '-' and '_'.
            return Convert.ToBase64String(ms.ToArray());
        }
    }
}
