using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// chart-mcp（figrecipe）未产出文件时的兜底：用本机 Python + matplotlib 按同一份 figrecipe spec 画图。
/// spec：figure{width_mm,height_mm,nrows,ncols}，plots[{type,x,y,label,yerr,...}]（按行优先依次落到各子图），
/// title/xlabel/ylabel。输出格式取 outPath 的扩展名（png/pdf/svg）。
/// </summary>
public static class MatplotlibFallbackRenderer
{
    private const string Script = """
import json, sys
import matplotlib
matplotlib.use("Agg")
import matplotlib.pyplot as plt

req = json.loads(sys.stdin.read())
spec = req["spec"]
plt.rcParams["font.sans-serif"] = ["Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "WenQuanYi Micro Hei", "DejaVu Sans"]
plt.rcParams["axes.unicode_minus"] = False

fig_spec = spec.get("figure") or {}
rows = int(fig_spec.get("nrows") or 1)
cols = int(fig_spec.get("ncols") or 1)
size = (float(fig_spec.get("width_mm") or 140) / 25.4, float(fig_spec.get("height_mm") or 90) / 25.4)
fig, axes = plt.subplots(rows, cols, figsize=size, squeeze=False)
axes = [a for row in axes for a in row]

def draw(ax, p):
    kind = p.get("type", "line")
    y = p.get("y", [])
    x = p.get("x") or list(range(len(y)))
    label = p.get("label")
    if kind == "line": ax.plot(x, y, label=label)
    elif kind == "scatter": ax.scatter(x, y, label=label)
    elif kind == "bar": ax.bar([str(v) for v in x], y, label=label)
    elif kind == "barh": ax.barh([str(v) for v in x], y, label=label)
    elif kind == "pie": ax.pie(y, labels=[str(v) for v in x], autopct="%1.1f%%")
    elif kind == "hist": ax.hist(y or x, bins=p.get("bins", 10), label=label)
    elif kind == "boxplot": ax.boxplot(y)
    elif kind == "violinplot": ax.violinplot(y)
    elif kind == "errorbar": ax.errorbar(x, y, yerr=p.get("yerr"), fmt="o-", capsize=3, label=label)
    elif kind in ("heatmap", "imshow"): fig.colorbar(ax.imshow(p.get("z") or y, aspect="auto"), ax=ax)
    elif kind == "fill_between": ax.fill_between(x, y, p.get("y2", 0), alpha=0.5, label=label)
    elif kind == "step": ax.step(x, y, label=label)
    elif kind == "stem": ax.stem(x, y, label=label)
    elif kind == "stackplot": ax.stackplot(x, *(y if y and isinstance(y[0], list) else [y]))
    elif kind in ("contour", "contourf"): getattr(ax, kind)(p.get("z") or y)
    elif kind == "quiver": ax.quiver(x, y, p.get("u", []), p.get("v", []))
    else: raise ValueError("unsupported plot type: " + str(kind))
    return label is not None and kind not in ("pie", "boxplot", "violinplot")

plots = spec.get("plots") or []
if not plots: raise ValueError("spec has no plots")
used = []
for i, p in enumerate(plots):
    ax = axes[min(i, len(axes) - 1)]
    if draw(ax, p) and ax not in used: used.append(ax)
for ax in used: ax.legend()
active = axes[min(len(plots), len(axes)) - 1]
if spec.get("xlabel"): active.set_xlabel(spec["xlabel"])
if spec.get("ylabel"): active.set_ylabel(spec["ylabel"])
if spec.get("title"):
    if len(axes) > 1: fig.suptitle(spec["title"])
    else: active.set_title(spec["title"])
fig.tight_layout()
fig.savefig(req["output_path"], dpi=int(req["dpi"]))
print(req["output_path"])
""";

    /// <summary>画图并写到 outPath；失败时 ErrorMessage 为 Python 的报错（末几行）。</summary>
    public static async Task<(bool Success, string ErrorMessage)> RenderAsync(string specJson, string outPath, int dpi, CancellationToken ct = default)
    {
        try
        {
            var request = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["spec"] = JsonSerializer.Deserialize<JsonElement>(specJson),
                ["output_path"] = outPath,
                ["dpi"] = dpi
            });
            var dir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var psi = new ProcessStartInfo(PythonEnvironment.ResolveExe())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(Script);
            psi.Environment["PYTHONIOENCODING"] = "utf-8";

            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            await process.StandardInput.WriteAsync(request);
            process.StandardInput.Close();

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(120));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                return (false, ct.IsCancellationRequested ? "已取消" : "matplotlib 渲染超时");
            }

            var err = (await stderr).Trim();
            await stdout;
            if (process.ExitCode == 0 && File.Exists(outPath) && new FileInfo(outPath).Length > 0)
                return (true, "");
            var lines = err.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var tail = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 3)));
            return (false, string.IsNullOrEmpty(tail) ? $"Python 退出码 {process.ExitCode}，未产出文件" : tail);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
