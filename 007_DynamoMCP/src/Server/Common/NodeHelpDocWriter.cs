using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dynamo.MCP.Server.Common
{
    /// <summary>
    /// Builds and places a single node doc for a Dynamo documentation folder: a markdown file, an
    /// optional canvas image, an optional 3D-preview image, and an optional example .dyn. The
    /// markdown leads with the node's "In Depth" description; when images are given it then carries
    /// a "___" rule, an "## Example File" heading, a blank line and the node's screenshot(s) as
    /// relative markdown image references. A creation-name marker comment follows so the doc can be
    /// mapped back to the node. The description is model-supplied and validated (length, no "___"
    /// run, no "## Example File" heading, no reserved marker comment, and no literal "img" word when
    /// images accompany it).
    /// When the qualified name cannot be used as a file name (characters, trailing dot or space,
    /// length), a hashed stem is used for the file names while the markdown still records the
    /// qualified name in breadcrumb comments.
    /// The doc goes to an explicit folder when one is given, otherwise to the node's package doc
    /// folder, otherwise to Dynamo's user folder; each placement carries a note when the
    /// Documentation Browser will not read it from there.
    /// </summary>
    internal static class NodeHelpDocWriter
    {
        /// <summary>
        /// The marker carries the creation name so a saved doc can be mapped back to its node, so
        /// BuildCreationNameMarker and DescriptionMarkerError must keep using this same prefix.
        /// </summary>
        internal const string CreationNameMarkerPrefix = "<!-- dynamo-mcp:creationName=";
        internal const string CreationNameMarkerSuffix = " -->";
        internal const int MaxDescriptionLength = 20000;
        /// <summary>
        /// This applies to the core fallback_docs layout and counts the ".md" extension, so a
        /// qualified name of at most 62 characters keeps its plain stem.
        /// </summary>
        internal const int MaxCoreFileNameLength = 65;
        /// <summary>
        /// This limit on the full markdown path applies to every layout except core fallback_docs,
        /// and it includes the target folder, so the same name can be plain in a short folder and
        /// hashed in a deep one.
        /// </summary>
        internal const int MaxFlatMarkdownPathLength = 240;
        internal const string CanvasImageKind = "canvas";
        internal const string Background3DImageKind = "background3d";
        internal const string DescriptionRequiredError = "description is required: pass the markdown body of the node's \"In Depth\" section.";
        internal const string DescriptionTooLongError = "description is too long (maximum 20000 characters).";

        /// <summary>
        /// A run of three or more underscores is the horizontal rule that ends the "In Depth"
        /// section, so anything after it would be lost.
        /// </summary>
        internal const string DescriptionUnderscoreRuleError =
            "description must not contain three or more consecutive underscores (\"___\"): that is the horizontal rule that ends the \"In Depth\" " +
            "section, so get_node_help would return the text only up to that point.";

        /// <summary>
        /// The writer emits its own "## Example File" heading for the image rows, so a second one in
        /// the description would displace the screenshot.
        /// </summary>
        internal const string DescriptionExampleFileError =
            "description must not contain an \"## Example File\" heading: the tool writes that section itself, and get_node_help drops everything after it.";

        /// <summary>
        /// DescriptionMarkerError keeps a second marker out of the description, so only the marker
        /// this class appends can map the doc to a node.
        /// </summary>
        internal const string DescriptionMarkerError =
            "description must not contain \"<!-- dynamo-mcp:\": that comment is reserved for the marker DynamoMCP uses to index the doc.";

        /// <summary>
        /// Dynamo's Documentation Browser attaches the zoom control and the "Insert example graph"
        /// button to the first rendered line whose text contains "img", screenshot or not.
        /// </summary>
        internal const string DescriptionImgError =
            "description must not contain the text \"img\": Dynamo's Documentation Browser attaches the image zoom controls and the " +
            "\"Insert example graph\" button to the first rendered line containing \"img\", with or without a screenshot, so that line would be mangled. Reword it (\"image\" is fine; only the exact letters \"img\" matter).";

        internal const string NoOutputLocationError = "Cannot determine where to write the help doc: Dynamo's user data folder is unknown and the node belongs to no package. Pass outputDir.";
        internal const string PackageRestartNote = "Dynamo's Documentation Browser picks up new package docs after Dynamo restarts.";
        internal const string PackageHashedStemNote = "The node's qualified name cannot be used as a file name here, so the doc was saved under a hashed name. The Documentation Browser only finds package docs by their plain name, so it will not show this doc; get_node_help and dynamo://node-help still return it.";
        internal const string UserFolderNote = "The Documentation Browser only reads built-in node docs from Dynamo's install folder; this doc is visible to get_node_help and dynamo://node-help. To ship it, add it to the Dynamo repo's doc/distrib/NodeHelpFiles, or pass outputDir pointing at a writable <DynamoCore>\\<locale>\\fallback_docs folder.";
        internal const string SessionExportDirNote = "The Documentation Browser does not read this folder. get_node_help sees docs in this folder for the rest of this session; the default folders are always indexed.";
        internal const string CoreLayoutPackageNodeNote = "This node belongs to a package; the Documentation Browser looks for package node docs in the package's doc folder first. Omit outputDir to write the doc there.";
        internal const string CoreLayoutOtherFolderNoteFormat = "The running Dynamo's Documentation Browser reads built-in node docs only from {0} (this install, resolved for its UI culture), not from this folder.";
        internal const string CoreLayoutInstallUnknownNote = "The running Dynamo's fallback_docs folder could not be determined, so it is not known whether the Documentation Browser reads this folder.";

        /// <summary>
        /// The user-folder default is &lt;userData&gt;\DynamoMCP\NodeHelpDocs, and PlanLayout
        /// compares an explicit outputDir against it to classify that outputDir as UserDefault.
        /// </summary>
        private const string userExportSubfolder = "DynamoMCP";
        private const string userExportLeafFolder = "NodeHelpDocs";
        /// <summary>
        /// A folder is only treated as the core layout when its last segment matches this name,
        /// compared case-insensitively, and NodeHelpSharedDocs also exists two levels up.
        /// </summary>
        private const string fallbackDocsFolderName = "fallback_docs";
        private const string sharedDocsFolderName = "NodeHelpSharedDocs";

        private static readonly Regex tripleUnderscorePattern = new Regex("_{3,}", RegexOptions.Compiled);
        /// <summary>
        /// This matches only a "## In Depth" heading at the very start of the already trimmed text,
        /// as a whole line, in any letter case, with flexible spaces or tabs.
        /// </summary>
        private static readonly Regex leadingInDepthHeadingPattern = new Regex(@"^[ \t]*##[ \t]+In[ \t]+Depth[ \t]*(\n|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        internal static (int Width, int Height) ComputeBoundedSize(int width, int height, int maxDimension)
            => PngImageScaler.ComputeBoundedSize(width, height, maxDimension);

        /// <summary>
        /// The output directory under Dynamo's user data folder.
        /// </summary>
        internal static string? GetUserExportDirectory(string userDataDirectory)
        {
            // The caller skips this when userDataDirectory is null or whitespace, so the combined
            // path always has a non-empty root.
            return Path.Combine(userDataDirectory, userExportSubfolder, userExportLeafFolder);
        }

        /// <summary>
        /// The collision-free file stem for a doc: a base32 rendering of the SHA-256 of the minimum
        /// qualified name. Every character is in the base32 alphabet, so the stem is also case
        /// insensitively unique.
        /// </summary>
        internal static string ComputeHashStem(string name)
        {
            // SHA-256 gives 32 bytes, or 256 bits, which ToBase32 turns into 52 characters (51
            // full groups of 5 bits plus one padded group), well under MaxCoreFileNameLength.
            ArgumentNullException.ThrowIfNull(name);
            return ToBase32(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
        }

        /// <summary>
        /// Decides the file stem for a doc: the qualified name itself when it can be used as a file
        /// name in the target folder, otherwise a hashed stem.
        /// </summary>
        internal static (string Stem, bool Hashed) ComputeDocStem(string mqn, bool coreLayout, string? markdownDirectory)
        {
            // An empty name would produce ".md" as the file name, so it is rejected instead of
            // being hashed.
            if (string.IsNullOrWhiteSpace(mqn))
                throw new ArgumentException("The minimum qualified name must not be empty.", nameof(mqn));
            // The same name can be plain in one folder and hashed in another, because the
            // path-length test depends on markdownDirectory.
            if (!RequiresHashedStem(mqn, coreLayout, markdownDirectory))
                return (mqn, false);
            return (ComputeHashStem(mqn), true);
        }

        internal static string GetMarkdownFileName(string stem) => stem + ".md";
        /// <summary>
        /// The "_img" suffix means the literal letters "img" always appear in image references,
        /// which is why ValidateDescription rejects "img" in the description whenever images are
        /// embedded.
        /// </summary>
        internal static string GetPrimaryImageFileName(string stem) => stem + "_img.png";
        internal static string GetSecondaryImageFileName(string stem) => stem + "_3d_img.png";
        internal static string GetExampleGraphFileName(string stem) => stem + ".dyn";

        /// <summary>
        /// Encodes a bare file name for the body of a markdown image reference (inside the
        /// parentheses, prefixed with "./"). Every character outside the reference safe set (ASCII
        /// letters, digits, "_", "~" and "!$&amp;'()*+,-.;=") is written as UTF-8 percent escapes.
        /// A name with unbalanced parentheses gets every "(" and ")" escaped as well.
        /// </summary>
        internal static string EncodeImageReference(string fileName)
        {
            ArgumentNullException.ThrowIfNull(fileName);
            // The parentheses are checked as a whole name first. With "a(b).png" both stay
            // literal, while with "a(b.png" every "(" and ")" is escaped, giving "a%28b.png", so
            // the "(" cannot end the reference early.
            bool escapeParentheses = !HasBalancedParentheses(fileName);
            var encoded = new StringBuilder(fileName.Length + 16);
            Span<byte> utf8 = stackalloc byte[4];
            for (int i = 0; i < fileName.Length; i++)
            {
                char c = fileName[i];
                bool parenthesis = c is '(' or ')';
                // A literal character is kept unless it is a parenthesis in a name with unbalanced
                // parentheses. Everything else, including a space, is escaped, so "a b.png"
                // becomes "a%20b.png".
                if (IsLiteralInImageReference(c) && (!parenthesis || !escapeParentheses))
                {
                    encoded.Append(c);
                    continue;
                }

                // Escape the whole UTF-8 sequence of a non-ASCII character or surrogate pair so the
                // on-disk name decodes back exactly.
                int byteCount = char.IsHighSurrogate(c)
                    && i + 1 < fileName.Length
                    && char.IsLowSurrogate(fileName[i + 1])
                        ? Encoding.UTF8.GetBytes(fileName.AsSpan(i++, 2), utf8)
                        : Encoding.UTF8.GetBytes(fileName.AsSpan(i, 1), utf8);
                // One char can produce 1 to 4 bytes, and the 4-byte stack buffer holds the longest
                // case. For example, "é" becomes "%C3%A9", and a surrogate pair becomes four
                // escapes.
                for (int b = 0; b < byteCount; b++)
                    encoded.Append('%').Append(utf8[b].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return encoded.ToString();
        }

        /// <summary>
        /// The marker comment carrying the node's creation name. Line breaks become spaces so the
        /// value never splits the marker comment across lines.
        /// </summary>
        internal static string BuildCreationNameMarker(string creationName)
            => CreationNameMarkerPrefix + SingleLine(creationName).Trim() + CreationNameMarkerSuffix;

        /// <summary>
        /// The description as inserted after "## In Depth": newlines normalized, trimmed, and with a
        /// redundant leading "## In Depth" heading stripped so the doc does not carry two headings
        /// of that name.
        /// </summary>
        internal static string NormalizeDescription(string description)
        {
            // The newlines are normalized before the trim and the heading strip, so "\r\n" input
            // matches the same "\n"-anchored heading pattern.
            string text = NormalizeNewlines(description).Trim();
            text = leadingInDepthHeadingPattern.Replace(text, string.Empty, count: 1);
            // The second trim removes the blank lines left behind where the heading was stripped.
            return text.Trim();
        }

        /// <summary>
        /// Null when the description is acceptable; otherwise an instructive message. Checked for
        /// size, for anything that would end or break the doc at its position in the "## In Depth"
        /// section, and for the word "img" when images accompany the description
        /// (see <see cref="DescriptionImgError"/>).
        /// </summary>
        internal static string? ValidateDescription(string? description, bool embedsImage = true)
        {
            // A description that is all whitespace counts as missing.
            if (description == null || string.IsNullOrWhiteSpace(description))
                return DescriptionRequiredError;
            // The length limit applies to the raw input before normalization, so trailing
            // whitespace counts toward the 20000 characters.
            if (description.Length > MaxDescriptionLength)
                return DescriptionTooLongError;
            // The later checks run on the normalized text, which is the exact text that
            // BuildMarkdown writes out.
            string normalized = NormalizeDescription(description);
            // If the description held only an "## In Depth" heading, it becomes empty after
            // stripping and is reported as missing.
            if (normalized.Length == 0)
                return DescriptionRequiredError;
            if (tripleUnderscorePattern.IsMatch(normalized))
                return DescriptionUnderscoreRuleError;
            // This check ignores letter case, so "## example file" is rejected as well.
            if (normalized.Contains("## Example File", StringComparison.OrdinalIgnoreCase))
                return DescriptionExampleFileError;
            if (normalized.Contains("<!-- dynamo-mcp:", StringComparison.OrdinalIgnoreCase))
                return DescriptionMarkerError;
            // This check is ordinal and case-sensitive, matching the note in DescriptionImgError
            // that only the exact letters "img" matter. "IMG" or "image" pass.
            if (embedsImage && normalized.Contains("img", StringComparison.Ordinal))
                return DescriptionImgError;
            return null;
        }

        /// <summary>
        /// The complete markdown file content: breadcrumb comments when the file stem differs from
        /// the qualified name, the description under "## In Depth", and, when images are given, the
        /// image references under an "## Example File" heading, followed by the creation-name marker.
        /// With no images the Example File section is omitted entirely.
        /// </summary>
        internal static string BuildMarkdown(string mqn, string docStem, string creationName, string displayName, string description, string? primaryImageFileName, string? secondaryImageFileName)
        {
            var builder = new StringBuilder();
            // Breadcrumb comments above the "## In Depth" heading keep a hashed-stem doc findable.
            if (!string.Equals(mqn, docStem, StringComparison.Ordinal))
            {
                builder.Append("<!--- ").Append(SingleLine(mqn)).Append(" --->\n");
                builder.Append("<!--- ").Append(docStem).Append(" --->\n");
            }
            builder.Append("## In Depth\n");
            builder.Append(NormalizeDescription(description)).Append('\n');
            // Square brackets are removed so the display name cannot close the image alt text
            // early. For example, "List[Item]" becomes "ListItem".
            string displayNameAttribute = SingleLine(displayName).Replace("[", string.Empty).Replace("]", string.Empty).Trim();
            if (primaryImageFileName != null)
            {
                builder.Append("___\n");
                builder.Append("## Example File\n");
                // The blank separator row between the heading and the first screenshot is required.
                builder.Append('\n');
                builder.Append("![").Append(displayNameAttribute).Append("](./").Append(EncodeImageReference(primaryImageFileName)).Append(")\n");
                // The 3D image is written only as the second row after a canvas image, matching
                // PlanLayout, which assigns a secondary image only when both kinds are requested.
                if (secondaryImageFileName != null)
                {
                    builder.Append('\n');
                    builder.Append("![").Append(displayNameAttribute).Append(" (3D preview)](./").Append(EncodeImageReference(secondaryImageFileName)).Append(")\n");
                }
            }
            // The marker is always written last, after a blank line, whether or not any images are
            // present.
            builder.Append('\n');
            builder.Append(BuildCreationNameMarker(creationName)).Append('\n');

            return builder.ToString();
        }

        /// <summary>
        /// Picks where a node-help doc goes: an explicit folder when given (classified as the core
        /// fallback_docs folder, the package doc folder, the user folder, or a flat folder),
        /// otherwise the node's package doc folder, otherwise the user folder. Reports whether the
        /// placement is read by the Documentation Browser and a note when it is not.
        /// </summary>
        internal static NodeDocLayoutPlan? PlanLayout(
            string mqn,
            string? packageName,
            string? packageDocDirectory,
            string? userDataDirectory,
            string? outputDir,
            bool includeCanvasImage,
            bool includeBackground3DImage,
            bool includeExampleGraph,
            string? installFallbackDocsDir,
            out string? error)
        {
            // When the method returns null, error holds the reason, and when it returns a plan,
            // error stays null.
            error = null;
            if (string.IsNullOrWhiteSpace(mqn))
            {
                error = "The node's qualified name could not be determined.";
                return null;
            }
            string? packageDir;
            string? userDir;
            string? explicitDir;
            string? installFallbackDir;
            // GetFullPath can throw on malformed input, so only those exception types are turned
            // into an error message, and any other exception propagates.
            try
            {
                packageDir = NormalizeDirectory(packageDocDirectory);
                userDir = string.IsNullOrWhiteSpace(userDataDirectory) ? null : NormalizeDirectory(GetUserExportDirectory(userDataDirectory!));
                explicitDir = NormalizeDirectory(outputDir);
                installFallbackDir = NormalizeDirectory(installFallbackDocsDir);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                error = "Invalid output folder: " + ex.Message;
                return null;
            }

            NodeDocLayoutKind layout;
            string markdownDirectory;
            string imageDirectory;
            // An explicit folder always wins over the package folder and the user folder.
            if (explicitDir != null)
            {
                markdownDirectory = explicitDir;
                imageDirectory = explicitDir;
                // A fallback_docs folder with a NodeHelpSharedDocs folder two levels up is the core
                // layout: the markdown stays in fallback_docs and the images go to the shared folder.
                string? coreSharedDocsDir = TryGetCoreSharedDocsDirectory(explicitDir);
                // The core layout is checked before the package and user folders, so a
                // fallback_docs folder is always classified as CoreFallback.
                if (coreSharedDocsDir != null)
                {
                    layout = NodeDocLayoutKind.CoreFallback;
                    imageDirectory = coreSharedDocsDir;
                }
                else if (packageDir != null && PathsEqual(explicitDir, packageDir))
                    layout = NodeDocLayoutKind.PackageDocs;
                else if (userDir != null && PathsEqual(explicitDir, userDir))
                    layout = NodeDocLayoutKind.UserDefault;
                else
                    layout = NodeDocLayoutKind.Flat;
            }
            else if (packageDir != null)
            {
                layout = NodeDocLayoutKind.PackageDocs;
                markdownDirectory = imageDirectory = packageDir;
            }
            else if (userDir != null)
            {
                layout = NodeDocLayoutKind.UserDefault;
                markdownDirectory = imageDirectory = userDir;
            }
            else
            {
                error = NoOutputLocationError;
                return null;
            }

            (string stem, bool hashed) = ComputeDocStem(mqn, layout == NodeDocLayoutKind.CoreFallback, markdownDirectory);
            string markdownPath = Path.Combine(markdownDirectory, GetMarkdownFileName(stem));
            string? imageKind = null;
            string? primaryFileName = null;
            string? primaryPath = null;
            string? secondaryImageKind = null;
            string? secondaryFileName = null;
            string? secondaryPath = null;
            if (includeCanvasImage || includeBackground3DImage)
            {
                // When only the 3D image is requested, it becomes the primary image and takes the
                // "_img.png" name, with no "_3d" suffix.
                imageKind = includeCanvasImage ? CanvasImageKind : Background3DImageKind;
                primaryFileName = GetPrimaryImageFileName(stem);
                primaryPath = Path.Combine(imageDirectory, primaryFileName);
                if (includeCanvasImage && includeBackground3DImage)
                {
                    secondaryImageKind = Background3DImageKind;
                    secondaryFileName = GetSecondaryImageFileName(stem);
                    secondaryPath = Path.Combine(imageDirectory, secondaryFileName);
                }
            }

            // The example graph sits next to the images, which means in the shared docs folder for
            // the core layout.
            string? exampleGraphPath = includeExampleGraph ? Path.Combine(imageDirectory, GetExampleGraphFileName(stem)) : null;
            bool writtenCanonically;
            string? note;
            switch (layout)
            {
                case NodeDocLayoutKind.PackageDocs:
                    // The Documentation Browser finds package docs only by their plain name, so a
                    // hashed stem is never canonical.
                    writtenCanonically = !hashed;
                    note = hashed
                        ? PackageHashedStemNote
                        : File.Exists(markdownPath) ? null : PackageRestartNote;
                    break;
                case NodeDocLayoutKind.CoreFallback:
                    // Canonical only in the running install's fallback_docs folder, and only when
                    // the package folder does not already hold a doc under the qualified name.
                    bool sameInstallFolder = installFallbackDir != null && PathsEqual(markdownDirectory, installFallbackDir);
                    // This looks for a package doc under the plain qualified name, even when this
                    // doc itself uses a hashed stem.
                    bool staleCopyInPackage = packageDir != null && File.Exists(Path.Combine(packageDir, GetMarkdownFileName(mqn)));
                    writtenCanonically = sameInstallFolder && !staleCopyInPackage;
                    if (installFallbackDir == null)
                        note = CoreLayoutInstallUnknownNote;
                    else if (!sameInstallFolder)
                        note = string.Format(System.Globalization.CultureInfo.InvariantCulture, CoreLayoutOtherFolderNoteFormat, installFallbackDir);
                    else
                        note = packageDir != null ? CoreLayoutPackageNodeNote : null;
                    break;
                case NodeDocLayoutKind.UserDefault:
                    writtenCanonically = false;
                    note = UserFolderNote;
                    break;
                // Flat is the only layout for which the plan's last argument is true.
                default:
                    writtenCanonically = false;
                    note = SessionExportDirNote;
                    break;
            }

            return new NodeDocLayoutPlan(
                layout,
                mqn,
                stem,
                hashed,
                markdownDirectory,
                imageDirectory,
                markdownPath,
                imageKind,
                primaryFileName,
                primaryPath,
                secondaryImageKind,
                secondaryFileName,
                secondaryPath,
                exampleGraphPath,
                packageName,
                writtenCanonically,
                note,
                layout == NodeDocLayoutKind.Flat);
        }

        /// <summary>
        /// Whether a character may appear, unescaped, in a markdown image reference's destination
        /// (see <see cref="EncodeImageReference"/>).
        /// </summary>
        private static bool IsLiteralInImageReference(char c)
            => c is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '_' or '~' or '!' or '$' or '&' or '\'' or '(' or ')' or '*' or '+' or ',' or '-' or '.' or ';' or '=';

        /// <summary>
        /// This returns false as soon as a ")" closes with no open "(", so ")(" counts as
        /// unbalanced even though the counts are equal.
        /// </summary>
        private static bool HasBalancedParentheses(string text)
        {
            int depth = 0;
            foreach (char c in text)
            {
                if (c == '(') depth++;
                else if (c == ')' && --depth < 0) return false;
            }
            return depth == 0;
        }

        private static bool RequiresHashedStem(string mqn, bool coreLayout, string? markdownDirectory)
        {
            // '+' and '#' are treated like invalid file-name characters, so any name containing
            // them gets a hashed stem.
            if (mqn.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || mqn.Contains('+') || mqn.Contains('#'))
                return true;
            // Windows drops a trailing dot or space from file names, so the stored name would
            // differ from the qualified name.
            if (mqn.EndsWith('.') || mqn.EndsWith(' '))
                return true;
            // The 3 stands for the ".md" extension.
            if (coreLayout)
                return mqn.Length + 3 > MaxCoreFileNameLength;
            // A null directory is treated as empty here, so the test then only checks the length
            // of the name plus ".md".
            return Path.Combine(markdownDirectory ?? string.Empty, mqn + ".md").Length > MaxFlatMarkdownPathLength;
        }

        /// <summary>
        /// The NodeHelpSharedDocs folder two levels above the given folder when that folder is named
        /// fallback_docs and the shared folder exists; null for any other folder.
        /// </summary>
        private static string? TryGetCoreSharedDocsDirectory(string markdownDirectory)
        {
            if (!string.Equals(Path.GetFileName(markdownDirectory), fallbackDocsFolderName, StringComparison.OrdinalIgnoreCase))
                return null;
            // For "<root>\en-US\fallback_docs" the candidate is "<root>\NodeHelpSharedDocs".
            string candidate = Path.GetFullPath(Path.Combine(markdownDirectory, "..", "..", sharedDocsFolderName));
            return Directory.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Absolute path without a trailing separator (drive roots keep theirs), so comparing
        /// folders cannot be confused by relative spelling.
        /// </summary>
        private static string? NormalizeDirectory(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                return null;
            string full = Path.GetFullPath(directory!);
            string? root = Path.GetPathRoot(full);
            // A drive root such as "C:\" keeps its separator, because trimming it to "C:" would
            // make it a drive-relative path.
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Case-insensitive path comparison; callers pass normalized paths, see <see cref="NormalizeDirectory"/>.
        /// </summary>
        private static bool PathsEqual(string? a, string? b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// "\r\n" is replaced before a lone '\r', so a Windows line break becomes a single '\n' and
        /// not two.
        /// </summary>
        private static string NormalizeNewlines(string text) =>
            text.Replace("\r\n", "\n").Replace('\r', '\n');

        private static string SingleLine(string text) =>
            NormalizeNewlines(text).Replace('\n', ' ');

        private static string ToBase32(byte[] bytes)
        {
            // The capacity is the number of output characters, rounded up: 32 bytes give (256 + 4)
            // / 5 = 52.
            var builder = new StringBuilder((bytes.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;
            foreach (byte value in bytes)
            {
                // Masking to 16 bits keeps the buffer from overflowing, because at most 12 bits
                // are still unread at any point.
                buffer = ((buffer << 8) | value) & 0xFFFF;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    builder.Append(base32Alphabet[(buffer >> bits) & 31]);
                }
            }
            // A group of fewer than 5 leftover bits is padded with zeros on the right. No '='
            // padding is added.
            if (bits > 0)
                builder.Append(base32Alphabet[(buffer << (5 - bits)) & 31]);
            return builder.ToString();
        }
    }
}
