#!/usr/bin/env python3
"""Stand-in for the chart-mcp service (a Python fastmcp + figrecipe server that AcademicPaperAssistant
starts through ExternalMcpManager). It is a plain stdio MCP server (newline-delimited JSON-RPC 2.0)
offering the plt_* tools the program calls, and draws the figures for real with matplotlib
(Debian's python3-matplotlib).

Tools:
  plt_plt_plot    {spec, output_path, dpi}  spec = {"figure": {width_mm, height_mm, nrows, ncols},
                                             "plots": [{type, x, y, label, yerr}], title, xlabel, ylabel}
  plt_plt_<type>  {x, y, output_path, dpi}  one plot of that type
Replies are JSON text: {"success": true, "image_path": ...} or {"success": false, "error": ...}.

Start: AP_CHART_MCP_CMD="/usr/bin/python3 stubs/chart-mcp/server.py" (read by ExternalMcpManager).
"""
import json
import os
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from mcp_stdio import serve  # noqa: E402

import matplotlib  # noqa: E402

matplotlib.use("Agg")
import matplotlib.pyplot as plt  # noqa: E402

PLOT_TYPES = ["line", "scatter", "bar", "barh", "pie", "hist", "boxplot", "violinplot", "errorbar",
              "heatmap", "fill_between", "step", "stem", "stackplot"]


def draw(ax, plot):
    kind = plot.get("type", "line")
    y = plot.get("y", [])
    x = plot.get("x", list(range(len(y))) if isinstance(y, list) else [])
    label = plot.get("label")
    if kind == "line":
        ax.plot(x, y, label=label)
    elif kind == "scatter":
        ax.scatter(x, y, label=label)
    elif kind == "bar":
        ax.bar([str(v) for v in x], y, label=label)
    elif kind == "barh":
        ax.barh([str(v) for v in x], y, label=label)
    elif kind == "pie":
        ax.pie(y, labels=[str(v) for v in x] if x else None, autopct="%1.1f%%")
    elif kind == "hist":
        ax.hist(y if y else x, bins=plot.get("bins", 10), label=label)
    elif kind == "boxplot":
        ax.boxplot(y)
    elif kind == "violinplot":
        ax.violinplot(y)
    elif kind == "errorbar":
        ax.errorbar(x, y, yerr=plot.get("yerr"), fmt="o-", capsize=3, label=label)
    elif kind in ("heatmap", "imshow"):
        image = ax.imshow(y if y else x, aspect="auto")
        ax.figure.colorbar(image, ax=ax)
    elif kind == "fill_between":
        ax.fill_between(x, y, alpha=0.5, label=label)
    elif kind == "step":
        ax.step(x, y, label=label)
    elif kind == "stem":
        ax.stem(x, y, label=label)
    elif kind == "stackplot":
        ax.stackplot(x, *y)
    else:
        raise ValueError(f"unsupported plot type: {kind}")


def render(spec, output_path, dpi):
    if isinstance(spec, str):
        spec = json.loads(spec)
    if not output_path:
        raise ValueError("output_path is required")
    figure = spec.get("figure", {})
    nrows, ncols = int(figure.get("nrows", 1)), int(figure.get("ncols", 1))
    size = (float(figure.get("width_mm", 80)) / 25.4, float(figure.get("height_mm", 60)) / 25.4)
    fig, axes = plt.subplots(nrows, ncols, figsize=size, squeeze=False)
    flat = [ax for row in axes for ax in row]
    plots = spec.get("plots", [])
    if not plots:
        raise ValueError("spec has no plots")
    # With several subplots each plot takes the next one; with one, all plots share it.
    for i, plot in enumerate(plots):
        ax = flat[i % len(flat)] if len(flat) > 1 else flat[0]
        draw(ax, plot)
    for ax in flat:
        if spec.get("xlabel"):
            ax.set_xlabel(spec["xlabel"])
        if spec.get("ylabel"):
            ax.set_ylabel(spec["ylabel"])
        if any(p.get("label") for p in plots) and ax.get_legend_handles_labels()[0]:
            ax.legend()
    if spec.get("title"):
        fig.suptitle(spec["title"]) if len(flat) > 1 else flat[0].set_title(spec["title"])
    fig.tight_layout()
    folder = os.path.dirname(os.path.abspath(output_path))
    os.makedirs(folder, exist_ok=True)
    fig.savefig(output_path, dpi=int(dpi or 300))
    plt.close(fig)
    return {"success": True, "image_path": os.path.abspath(output_path)}


def call_tool(name, args):
    if name == "plt_plt_plot":
        return render(args.get("spec") or {}, args.get("output_path"), args.get("dpi"))
    if name.startswith("plt_plt_") and name[len("plt_plt_"):] in PLOT_TYPES:
        plot = {"type": name[len("plt_plt_"):], "x": args.get("x"), "y": args.get("y", []),
                "label": args.get("label")}
        if plot["x"] is None:
            del plot["x"]
        spec = {"figure": {}, "plots": [plot], "title": args.get("title"),
                "xlabel": args.get("xlabel"), "ylabel": args.get("ylabel")}
        return render(spec, args.get("output_path"), args.get("dpi"))
    raise KeyError(f"unknown tool: {name}")


OUT = {"type": "object", "properties": {"output_path": {"type": "string"}, "dpi": {"type": "integer"}}}


def tool_list():
    tools = [{"name": "plt_plt_plot",
              "description": "按 figrecipe 声明式 spec 绘制（多子图）科研数据图并保存到 output_path",
              "inputSchema": {"type": "object", "required": ["spec", "output_path"],
                              "properties": {"spec": {"type": "object"}, **OUT["properties"]}}}]
    for kind in PLOT_TYPES:
        tools.append({"name": "plt_plt_" + kind,
                      "description": f"绘制单个 {kind} 图并保存到 output_path",
                      "inputSchema": {"type": "object", "required": ["y", "output_path"],
                                      "properties": {"x": {"type": "array"}, "y": {"type": "array"},
                                                     "label": {"type": "string"}, "title": {"type": "string"},
                                                     **OUT["properties"]}}})
    return tools


if __name__ == "__main__":
    serve("chart-mcp", tool_list, call_tool, lambda error: {"success": False, "error": error})
