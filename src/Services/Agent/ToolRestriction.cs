/*
 * Decides which tool ids an agent may use from an optional allow set and an optional deny set, and
 * merges several such restrictions into one. Sets built here match case-insensitively, and a deny
 * entry always outweighs an allow entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent
{
    public sealed class ToolRestriction
    {
        public IReadOnlySet<string>? Allow { get; init; }

        public IReadOnlySet<string>? Deny { get; init; }

        public static ToolRestriction AllowOnly(IEnumerable<string> ids)
            => new()
            {
                Allow = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase),
            };

        public static ToolRestriction DenyOnly(IEnumerable<string> ids)
            => new()
            {
                Deny = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase),
            };

        /// <summary>
        /// Null or blank ids are refused. A null Allow lets through any id that is not denied, and
        /// a null Deny denies nothing.
        /// </summary>
        public bool Allows(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            if (Deny is not null && Deny.Contains(id)) return false;
            if (Allow is not null && !Allow.Contains(id)) return false;
            return true;
        }

        /// <summary>
        /// Allow sets are intersected and deny sets are unioned, so the result is at least as
        /// strict as each input. For example, allow {a,b} merged with allow {b,c} plus deny {c}
        /// gives allow {b} and deny {c}. Returns null when every input is null.
        /// </summary>
        public static ToolRestriction? Intersect(params ToolRestriction?[] restrictions)
        {
            var present = restrictions.Where(r => r is not null).Select(r => r!).ToList();
            if (present.Count == 0) return null;

            HashSet<string>? allow = null;
            var allowSets = present.Where(r => r.Allow is not null).Select(r => r.Allow!).ToList();
            if (allowSets.Count > 0)
            {
                // Copying the first set leaves the inputs untouched. An empty intersection allows
                // no id at all.
                allow = new HashSet<string>(allowSets[0], StringComparer.OrdinalIgnoreCase);
                foreach (var set in allowSets.Skip(1)) allow.IntersectWith(set);
            }

            HashSet<string>? deny = null;
            var denied = present.Where(r => r.Deny is not null).SelectMany(r => r.Deny!).ToList();
            if (denied.Count > 0) deny = new HashSet<string>(denied, StringComparer.OrdinalIgnoreCase);

            return new ToolRestriction { Allow = allow, Deny = deny };
        }
    }
}
