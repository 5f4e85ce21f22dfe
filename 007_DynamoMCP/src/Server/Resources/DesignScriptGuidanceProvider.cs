/*
 * Serves fixed DesignScript authoring guidance as markdown text for resource reads. ReadCatalog
 * answers the anchor URI by writing an intro, the essentials body inline, and an index that links
 * each other topic at uriPrefix plus its slug. ReadResource answers only URIs under uriPrefix. It
 * resolves the trailing slug against the topics table and returns a heading plus that topic's
 * body. Both methods only read the same immutable topics list, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dynamo.MCP.Server.Resources
{
    /// <summary>
    /// Exposes the DesignScript AUTHORING guidance resource set the agent should read before writing
    /// Code Block code: an anchor resource (<c>dynamo://designscript-guidance</c>) plus one small topic
    /// resource per feature at <c>dynamo://designscript-guidance/&lt;slug&gt;</c>.
    ///
    /// The content is static prose, so it lives as inline constants.
    ///
    /// The legacy <c>{1,2,3}</c> list literal was valid only in Dynamo 1.x; in current Dynamo it is
    /// a hard syntax error, so the essentials stress square brackets.
    /// </summary>
    internal static class DesignScriptGuidanceProvider
    {
        /// <summary>
        /// Anchor URI whose content ReadCatalog builds. It has no trailing slash, so ReadResource's
        /// prefix test does not match it and reports not handled.
        /// </summary>
        internal const string catalogUri = "dynamo://designscript-guidance";
        /// <summary>
        /// Topic URIs are this prefix plus a slug. ReadCatalog builds its index links from it, and
        /// ReadResource strips it off to recover the slug.
        /// </summary>
        internal const string uriPrefix = "dynamo://designscript-guidance/";

        /// <summary>
        /// One topic: Slug is the case-insensitive lookup key appended to uriPrefix, Title becomes
        /// the markdown heading and index label, and Body is the markdown text.
        /// </summary>
        private sealed record GuidanceTopic(string Slug, string Title, string Body);

        /// <summary>
        /// Order here sets the order of the catalog's topic index. The bodies are declared further
        /// down but are const, so their values already exist when this initializer runs. As static
        /// readonly fields they would still be null here, because static initializers run in
        /// textual order. Slugs must stay unique, since ReadResource takes the first match.
        /// </summary>
        private static readonly IReadOnlyList<GuidanceTopic> topics = new[]
        {
            new GuidanceTopic("essentials", "Essentials (always apply)", EssentialsBody),
            new GuidanceTopic("lists", "Lists & indexing", ListsBody),
            new GuidanceTopic("ranges", "Ranges & sequences", RangesBody),
            new GuidanceTopic("replication", "Replication & replication guides", ReplicationBody),
            new GuidanceTopic("imperative", "Associative vs. imperative", ImperativeBody),
            new GuidanceTopic("functions", "Functions", FunctionsBody),
        };

        /// <summary>
        /// Verbatim string: each doubled quote is written out as one quote, so the four-quote
        /// sequence near the end reaches the reader as two quote characters. This body appears
        /// inline in the catalog and also as the essentials topic.
        /// </summary>
        private const string EssentialsBody = @"## Essentials (always apply)

- **List literals use square brackets:** `[1, 2, 3]`, empty list `[]`. The legacy curly-brace
  form `{1, 2, 3}` is Dynamo 1.x syntax and raises a **syntax error** in current Dynamo (2.0+).
- **Every statement ends with a semicolon:** `pt = Point.ByCoordinates(0, 0, 0);`.
- **Assignment binds a variable to an expression:** `refPt = Point.ByCoordinates(x, y, 0);`.
- **Comments:** `//` for a single line, `/* ... */` for a block.
- **Associative by default:** statements form a dependency graph and recompute when inputs change;
  order between independent statements does not matter.
- **Always call functions with parentheses:** `String.FromObject(value)`, not `String.FromObject`.
  A bare `ClassName.Method` reference (no `()`) is parsed as a **property access**, not a call, and
  fails at runtime looking for a getter (e.g. `Cannot find static method or constructor
  DSCore.String.get_FromObject()`). This applies even to zero-argument calls — write `Foo.Bar()`.
- **Coerce values to string before feeding a string-typed input:** an untyped (`var`) value — such
  as an `Element.Id` output — passed directly into a parameter that has both an `Element` and a
  `string` overload (e.g. `Element.SetParameterByName`'s value input) can fail with ""the call is
  ambiguous between ... (Parameter, Element) and ... (Parameter, string)"". Convert explicitly first,
  e.g. `"""" + value;` or `value.ToString();`, so the wired value has a concrete `string` type.";

        private const string ListsBody = @"Use square brackets for list literals and for indexing.

```
nums    = [0, 1, 2, 3];   // list literal (NOT {0, 1, 2, 3})
empty   = [];             // empty list
nested  = [[1, 2], [3, 4]];
first   = nums[0];        // indexing → 0
last    = nums[-1];       // negative index → 3
row     = nested[1];      // → [3, 4]
cell    = nested[1][0];   // → 3
```

Do NOT use `{ }` for lists — it is pre-2.0 syntax and no longer parses. Building a list from a
range is often clearer than a literal (see the ranges topic).";

        private const string RangesBody = @"Ranges build numeric lists compactly. `..` separates the parts.

```
a = 0..10;        // 0,1,2,...,10  (inclusive of both ends, step 1)
b = 0..10..2;     // 0,2,4,6,8,10  (explicit step)
c = 0..10..#5;    // 5 values evenly spaced from 0 to 10 → 0,2.5,5,7.5,10
d = 0..#5..2;     // start 0, COUNT 5, step 2 → 0,2,4,6,8
e = 10..0..-2;    // descending → 10,8,6,4,2,0
```

- `#n` means ""n values"" (a count) rather than a step.
- Prefer a range over many individual number nodes or a long list literal.";

        private const string ReplicationBody = @"DesignScript automatically ""replicates"" a function over list inputs, so you rarely need loops.

```
pts = Point.ByCoordinates([0, 1, 2], 0, 0);  // 3 points, one per x value
```

When a function receives multiple lists, use **replication guides** — `<1>`, `<2>`, ... — to
control pairing vs. cartesian product:

```
xs = [0, 1, 2];
ys = [10, 20];
pairwise = xs + ys;          // shortest-lacing: 10, 21  (pairs by index)
grid     = xs<1> + ys<2>;    // cross product: a 3×2 grid of sums
```

Lower guide numbers vary slowest (outer list); equal numbers pair together. This is the
DesignScript equivalent of Dynamo's list lacing (shortest / longest / cross-product).";

        /// <summary>
        /// Code samples in these bodies are plain text inside the constants and are only returned
        /// to the reader, never parsed or run.
        /// </summary>
        private const string ImperativeBody = @"**Associative** code is the default and preferred style: declarative, dependency-driven, and
it recomputes automatically. Reach for **imperative** only when you genuinely need top-down
control flow — loops, `if`/`else`, early `return`.

```
// Associative (default): no block needed
total = Math.Sum(0..10);

// Imperative: explicit control flow
result = [Imperative]
{
    sum = 0;
    for (i in 0..10)
    {
        sum = sum + i;
    }
    return = sum;   // note: return = <value>;
}
```

Keep imperative blocks small and return a value with `return = ...;`. Prefer associative +
replication for anything that maps over a list.";

        private const string FunctionsBody = @"Define functions with `def` at the top level of the Code Block. Type the parameters so the
function replicates correctly over lists.

```
def scalePoint(p : Point, factor : double)
{
    return = Point.ByCoordinates(p.X * factor, p.Y * factor, p.Z * factor);
}

moved = scalePoint(Point.ByCoordinates(1, 2, 3), 2.0);
```

- The body returns with `return = <expression>;`.
- Typed parameters (`p : Point`) enable automatic replication when a list is passed.
- Access properties without parentheses (`p.X`); call methods with them (`p.Translate(...)`).";

        /// <summary>Anchor content for the catalog resource: the essentials inline + a coverage index of the topics.</summary>
        internal static string ReadCatalog()
        {
            // Each AppendLine ends its text with a newline, so the empty calls produce markdown
            // blank lines between the intro, the essentials and the topic index.
            var sb = new StringBuilder();
            sb.AppendLine("# DesignScript Authoring Guidance");
            sb.AppendLine();
            sb.AppendLine("Modern DesignScript conventions for writing correct code in Dynamo Code Block nodes (Dynamo 2.0+). Anchored to Dynamo's \"Node to Code\" output and the Dynamo 2.0 language changes. Older references (the DesignScript Guide PDF, the Primer syntax page) predate these changes and show the legacy `{ }` list syntax, which no longer parses — do not follow them.");
            sb.AppendLine();
            sb.AppendLine(EssentialsBody);
            sb.AppendLine();
            sb.AppendLine("## Topics");
            sb.AppendLine();
            sb.AppendLine("Read a topic resource for focused guidance:");
            sb.AppendLine();
            foreach (var t in topics)
            {
                // Skipped because its body was already written above; it can still be read as a
                // topic URI through ReadResource.
                if (t.Slug == "essentials") continue; // essentials live inline above
                sb.AppendLine($"- **{t.Title}** — `{uriPrefix}{t.Slug}`");
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns handled=false with null text when the URI is null, empty, outside uriPrefix or
        /// names no known slug. Otherwise it returns handled=true with the topic markdown.
        /// </summary>
        internal static (bool handled, string? text) ReadResource(string? uri)
        {
            if (string.IsNullOrEmpty(uri) || !uri.StartsWith(uriPrefix, StringComparison.OrdinalIgnoreCase))
                return (false, null);

            // The slug is the rest of the URI, percent-decoded, trimmed of whitespace and stripped
            // of trailing slashes. For example, a trailing Lists/ yields Lists, and %20ranges
            // decodes to a leading space before Trim leaves ranges.
            var slug = Uri.UnescapeDataString(uri.Substring(uriPrefix.Length)).Trim().TrimEnd('/');
            // The comparison ignores case, so Lists finds the lists topic. The essentials slug
            // also resolves here even though the catalog index leaves it out.
            var topic = topics.FirstOrDefault(t => string.Equals(t.Slug, slug, StringComparison.OrdinalIgnoreCase));
            if (topic is null) return (false, null);

            // Builds the heading, a blank line, then the body; TrimEnd removes any whitespace at
            // the end of the body.
            return (true, ($"# {topic.Title}\n\n{topic.Body}").TrimEnd());
        }
    }
}
