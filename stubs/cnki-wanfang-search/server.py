#!/usr/bin/env python3
"""Stand-in for the cnki-wanfang-search MCP service (a Python server that AcademicPaperAssistant starts
through ExternalMcpManager and that scrapes CNKI, Wanfang and CQVIP and runs web searches). Those sites
can't be reached here, so this plain stdio MCP server (newline-delimited JSON-RPC 2.0) searches the
works data file that stubs/scholar-apis ships (or the file named by AP_SCHOLAR_WORKS) instead.

Tools (arguments: query, max_results; web_* also engines = "a,b"):
  cnki_search / wanfang_search / cqvip_search -> {"results": [{title, authors, journal, year, doi, volume,
                                                  issue, page, url, abstract}]}  (fields CitationSearchService reads)
  web_search / web_search_cn                  -> {"results": [{title, url, engine, description}]}  (SearchTool)

Start: AP_CNKI_MCP_CMD="python3 stubs/cnki-wanfang-search/server.py" (read by ExternalMcpManager).
"""
import json
import os
import re
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, os.path.join(HERE, ".."))
from mcp_stdio import serve  # noqa: E402
WORKS_FILE = os.environ.get("AP_SCHOLAR_WORKS") or os.path.join(HERE, "..", "scholar-apis", "works.json")


def load_works():
    with open(WORKS_FILE, encoding="utf-8") as f:
        return json.load(f)


def terms(query):
    return [t for t in re.split(r"[\s,，;；:：]+", query.lower()) if t]


def search(query, limit):
    words = terms(query)
    if not words:
        return []
    scored = []
    for work in load_works():
        title = work.get("title", "").lower()
        text = " ".join([title, work.get("abstract", ""), work.get("venue", ""), " ".join(work.get("authors", []))]).lower()
        hits = sum(1 for w in words if w in text)
        if hits == 0:
            continue
        # Words found in the title count double, so a title match ranks first.
        score = hits + sum(1 for w in words if w in title)
        scored.append((score, work.get("cited_by", 0), work))
    scored.sort(key=lambda s: (s[0], s[1]), reverse=True)
    return [s[2] for s in scored[:max(1, limit)]]


def url_of(work):
    if work.get("doi"):
        return "https://doi.org/" + work["doi"]
    if work.get("arxiv"):
        return "https://arxiv.org/abs/" + work["arxiv"]
    return ""


def page_of(work):
    first, last = work.get("first_page", ""), work.get("last_page", "")
    return f"{first}-{last}" if first and last else first


def literature(args):
    works = search(str(args.get("query", "")), int(args.get("max_results", 5)))
    return {"results": [{"title": w.get("title", ""), "authors": ", ".join(w.get("authors", [])),
                         "journal": w.get("venue", ""), "year": str(w.get("year", "")), "doi": w.get("doi", ""),
                         "volume": w.get("volume", ""), "issue": w.get("issue", ""), "page": page_of(w),
                         "url": url_of(w), "abstract": w.get("abstract", "")} for w in works]}


def web(args, default_engine):
    engines = [e.strip() for e in str(args.get("engines") or default_engine).split(",") if e.strip()]
    works = search(str(args.get("query", "")), int(args.get("max_results", 10)))
    return {"results": [{"title": w.get("title", ""), "url": url_of(w), "engine": engines[i % len(engines)],
                         "description": w.get("abstract", "")} for i, w in enumerate(works)]}


TOOLS = {
    "cnki_search": ("检索中国知网（CNKI）文献", literature),
    "wanfang_search": ("检索万方数据文献", literature),
    "cqvip_search": ("检索维普（CQVIP）文献", literature),
    "web_search": ("网页搜索", lambda a: web(a, "bing")),
    "web_search_cn": ("中文网页搜索", lambda a: web(a, "baidu")),
}


def tool_list():
    schema = {"type": "object", "required": ["query"],
              "properties": {"query": {"type": "string"}, "max_results": {"type": "integer"},
                             "engines": {"type": "string"}}}
    return [{"name": name, "description": desc, "inputSchema": schema} for name, (desc, _) in TOOLS.items()]


def call_tool(name, args):
    if name not in TOOLS:
        raise KeyError(f"unknown tool: {name}")
    return TOOLS[name][1](args)


if __name__ == "__main__":
    serve("cnki-wanfang-search", tool_list, call_tool, lambda error: {"error": error})
