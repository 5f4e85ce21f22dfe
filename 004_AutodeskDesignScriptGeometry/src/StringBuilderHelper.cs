/*
 * Chainable StringBuilder extensions that append a label followed directly by a value, so callers
 * can build text such as "Radius=2.500" from the label "Radius=" in one expression; doubles go
 * through a fixed three-decimal invariant formatter, and geometry entities write themselves
 * through their own AppendTo.
 */
using System;
using System.Globalization;
using System.Text;

namespace Autodesk.DesignScript.Geometry
{
    static class StringBuilderHelper
    {
        /// <summary>
        /// Shared by the double formatting so that every double renders with a period as the
        /// decimal separator, whatever the machine's culture.
        /// </summary>
        static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

        public static StringBuilder Add(this StringBuilder builder, string name, bool value)
        {
            return builder.Append(name).Append(value);
        }

        public static StringBuilder Add(this StringBuilder builder, string name, int value)
        {
            return builder.Append(name).Append(value);
        }

        public static StringBuilder Add(this StringBuilder builder, string name, long value)
        {
            return builder.Append(name).Append(value);
        }

        public static StringBuilder Add(this StringBuilder builder, string name, double value)
        {
            return builder.Append(name).AddDouble(value);
        }

        private static StringBuilder AddDouble(this StringBuilder builder, double value)
        {
            // Formats the value with "F3" in the invariant culture into a stack buffer,
            // which avoids allocating an intermediate string.
            Span<char> writeBuffer = stackalloc char[64];

            // TryFormat fails when the text needs more than 64 characters, for example 1e70 with
            // three decimals, and the else branch then formats through an allocated string
            // instead.
            if (value.TryFormat(writeBuffer, out int charsWritten, format: "F3", provider: _inv))
            {
                builder.Append(writeBuffer.Slice(0, charsWritten));
            }
            else
            {
                // failsafe
                builder.Append(value.ToString("F3", _inv));
            }

            return builder;
        }

        public static StringBuilder Add(this StringBuilder builder, string name, DesignScriptEntity value)
        {
            return builder.Append(name).Add(value);
        }

        /// <summary>
        /// Delegates to the entity, so the output is whatever its AppendTo writes; the same builder
        /// is returned so calls can be chained.
        /// </summary>
        public static StringBuilder Add(this StringBuilder builder, DesignScriptEntity value)
        {
            value.AppendTo(builder);
            return builder;
        }
    }
}
