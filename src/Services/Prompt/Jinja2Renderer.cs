/*
 * Expands a small Jinja2-like subset of a template string in fixed stages: for loops first, then
 * if blocks, then {{name}} substitutions. Each stage is a regex replacement against one shared
 * variable dictionary. Braces in loop item text are masked with a random marker so the item text
 * cannot form new tags, and Render turns the marker back into "{" only at the very end.
 */
namespace AcademicPaperAssistant.Services.Prompt;

using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Jinja2Renderer
{
    /// <summary>
    /// Created once per type load; the control characters and GUID make a clash with real template
    /// text unlikely.
    /// </summary>
    private static readonly string OpenBraceToken = "\u0001" + System.Guid.NewGuid().ToString("N") + "\u0001";

    public static string Render(string template, Dictionary<string, object> variables)
    {
        if (string.IsNullOrEmpty(template))
        {
            return template;
        }

        string result = ProcessForLoops(template, variables);
        result = ProcessIfBlocks(result, variables);
        result = ProcessVariables(result, variables);
        result = result.Replace(OpenBraceToken, "{");
        return result;
    }

    private static string ProcessForLoops(string template, Dictionary<string, object> variables)
    {
        string forPattern = @"\{%\s*for\s+(\w+)\s+in\s+(\w+)\s*%\}(.*?)\{%\s*endfor\s*%\}";
        // Each pass pairs a for tag with the nearest following endfor, and the loop repeats until
        // no for block remains, so any output that still holds tags is scanned again.
        while (Regex.IsMatch(template, forPattern, RegexOptions.Singleline))
        {
            template = Regex.Replace(template, forPattern, match =>
            {
                string varName = match.Groups[1].Value;
                string listName = match.Groups[2].Value;
                string loopBody = match.Groups[3].Value;

                if (!variables.TryGetValue(listName, out var listObj) || listObj == null)
                {
                    return "";
                }

                // A string value is not treated as a list, so looping over a string value yields an
                // empty block.
                if (listObj is string || !(listObj is System.Collections.IEnumerable enumerable))
                {
                    return "";
                }

                var sb = new System.Text.StringBuilder();
                foreach (var item in enumerable)
                {
                    // The loop variable is written into the shared dictionary, so it shadows any
                    // earlier entry of that name, and the Remove below then deletes that entry.
                    // Only {{...}} substitution runs on the body here; if blocks inside the body
                    // are evaluated later, after the loop variable is gone.
                    variables[varName] = item?.ToString()?.Replace("{", OpenBraceToken)!;
                    string rendered = ProcessVariables(loopBody, variables);
                    sb.Append(rendered);
                    variables.Remove(varName);
                }
                return sb.ToString();
            }, RegexOptions.Singleline);
        }
        return template;
    }

    private static string ProcessIfBlocks(string template, Dictionary<string, object> variables)
    {
        // The body may not contain another if opening, so the innermost blocks match first and the
        // while loop works outward: when b is truthy, {% if a %}x{% if b %}y{% endif %}{% endif %}
        // becomes {% if a %}xy{% endif %} on the first pass.
        string ifPattern = @"\{%\s*if\s+((?:(?!%\}).)+?)\s*%\}((?:(?!\{%\s*if\s).)*?)\{%\s*endif\s*%\}";
        while (Regex.IsMatch(template, ifPattern, RegexOptions.Singleline))
        {
            template = Regex.Replace(template, ifPattern, match =>
            {
                string condition = match.Groups[1].Value.Trim();
                string body = match.Groups[2].Value;

                bool result = EvaluateCondition(condition, variables);
                return result ? body : "";
            }, RegexOptions.Singleline);
        }
        return template;
    }

    private static bool EvaluateCondition(string condition, Dictionary<string, object> variables)
    {
        condition = condition.Trim();

        // The whole condition text is looked up as one dictionary key, so an expression such as
        // "not x" finds no key and is false.
        if (variables.TryGetValue(condition, out var val))
        {
            if (val == null) return false;
            if (val is bool b) return b;
            if (val is string s) return !string.IsNullOrEmpty(s);
            if (val is IEnumerable<object> ie) return ie.GetEnumerator().MoveNext();
            return true;
        }

        return false;
    }

    private static string ProcessVariables(string template, Dictionary<string, object> variables)
    {
        // Only {{name}} made of word characters with no inner spaces matches; unknown names are
        // left exactly as written.
        string varPattern = @"\{\{(\w+)\}\}";
        return Regex.Replace(template, varPattern, match =>
        {
            string varName = match.Groups[1].Value;
            if (variables.TryGetValue(varName, out var val))
            {
                return val?.ToString() ?? "";
            }
            return match.Value;
        });
    }
}
