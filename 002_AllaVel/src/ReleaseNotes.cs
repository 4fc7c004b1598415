/*
 * Converts a small subset of Markdown into a WPF FlowDocument, one source line at a time. Render
 * normalizes line endings, then sorts each line into fenced code, blank line, rule, heading,
 * quote, bullet or numbered item, or plain text. Two pieces of state carry across lines: cur, the
 * open paragraph that later plain lines join, and list, the open List that later items of the same
 * kind extend. Any block other than a list item clears both, so text after it starts a new block.
 * Headings, quotes and list items pass through MakeParagraph to BuildInline for bold, code spans
 * and link labels. The muted brush also tints the code background and the link labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace AllaVel
{
    internal static class ReleaseNotes
    {
        /// <summary>
        /// Returns a document that keeps the font and foreground settings but has no blocks when
        /// markdown is null or empty.
        /// </summary>
        public static FlowDocument Render(string markdown, double fontSize, Brush text, Brush muted, Brush border)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = fontSize,
                PagePadding = new Thickness(0),
                ColumnWidth = 2000
            };
            doc.SetValue(TextElement.ForegroundProperty, text);
            if (string.IsNullOrEmpty(markdown)) return doc;

            // CRLF is replaced before lone CR, so "a\r\nb" yields two lines rather than two lines
            // plus an empty one.
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            Paragraph? cur = null;
            List? list = null;
            bool curOrdered = false;
            bool inCode = false;
            var codeBuf = new StringBuilder();

            foreach (var raw in lines)
            {
                var line = raw ?? "";
                var t = line.Trim();

                // Matches on the trimmed line, so an indented fence counts, and any text after the
                // backticks, such as a language tag, is ignored.
                if (t.StartsWith("```", StringComparison.Ordinal))
                {
                    if (inCode)
                    {
                        doc.Blocks.Add(CodeParagraph(codeBuf.ToString(), muted));
                        codeBuf.Clear();
                        inCode = false;
                    }
                    else
                    {
                        cur = null;
                        list = null;
                        inCode = true;
                    }
                    continue;
                }
                if (inCode)
                {
                    // Code lines are kept untrimmed so their indentation survives. The trailing
                    // newline that AppendLine adds is removed later in CodeParagraph.
                    codeBuf.AppendLine(line);
                    continue;
                }

                // A blank line closes both the paragraph and the list, so items after it start a
                // new List with numbering from 1.
                if (t.Length == 0)
                {
                    cur = null;
                    list = null;
                    continue;
                }

                // Only these exact three-character forms are rules, so "----" renders as text. The
                // rule is an empty paragraph with only a bottom border.
                if (t == "---" || t == "***" || t == "___")
                {
                    cur = null;
                    list = null;
                    doc.Blocks.Add(new Paragraph
                    {
                        Margin = new Thickness(0, 6, 0, 10),
                        BorderBrush = border,
                        BorderThickness = new Thickness(0, 0, 0, 1)
                    });
                    continue;
                }

                // A heading needs one to six hashes followed by a space, so "#x" and "####### x"
                // stay plain text. With fontSize 13 the sizes are 18 for level one, 15 for level
                // two and 13.5 for levels three to six.
                int hashes = 0;
                while (hashes < t.Length && t[hashes] == '#') hashes++;
                if (hashes > 0 && hashes <= 6 && hashes < t.Length && t[hashes] == ' ')
                {
                    cur = null;
                    list = null;
                    var headingSize = hashes == 1 ? fontSize + 5 : hashes == 2 ? fontSize + 2 : fontSize + 0.5;
                    var h = MakeParagraph(t.Substring(hashes + 1), muted, border);
                    h.FontSize = headingSize;
                    h.FontWeight = FontWeights.SemiBold;
                    h.Margin = new Thickness(0, hashes <= 2 ? 12 : 8, 0, 4);
                    doc.Blocks.Add(h);
                    continue;
                }

                // Each quote line becomes its own paragraph. TrimStart removes every leading '>',
                // so ">> x" renders as a single level.
                if (t.StartsWith(">", StringComparison.Ordinal))
                {
                    cur = null;
                    list = null;
                    var q = MakeParagraph(t.TrimStart('>').Trim(), muted, border);
                    q.Margin = new Thickness(0, 2, 0, 6);
                    q.Padding = new Thickness(8, 0, 0, 0);
                    q.BorderBrush = border;
                    q.BorderThickness = new Thickness(2, 0, 0, 0);
                    q.Foreground = muted;
                    doc.Blocks.Add(q);
                    continue;
                }

                // The marker is cut from the trimmed line, so indentation is lost and nested items
                // join the same flat list.
                if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal) || t.StartsWith("+ ", StringComparison.Ordinal))
                {
                    cur = null;
                    AddToList(doc, ref list, ref curOrdered, t.Substring(2), false, muted, border);
                    continue;
                }

                // For "12. foo", digits is 2 and the content starts at index 4. The Decimal marker
                // then numbers items by position, not by the digits written.
                int digits = 0;
                while (digits < t.Length && char.IsDigit(t[digits])) digits++;
                if (digits > 0 && digits + 1 < t.Length && t[digits] == '.' && t[digits + 1] == ' ')
                {
                    cur = null;
                    AddToList(doc, ref list, ref curOrdered, t.Substring(digits + 2), true, muted, border);
                    continue;
                }

                // Plain text closes any open list. Consecutive plain lines share one paragraph,
                // separated by hard line breaks rather than reflowed.
                list = null;
                if (cur == null)
                {
                    cur = new Paragraph { Margin = new Thickness(0, 0, 0, 7) };
                    doc.Blocks.Add(cur);
                }
                else
                {
                    cur.Inlines.Add(new LineBreak());
                }
                foreach (var inline in BuildInline(line.Trim(), muted))
                    cur.Inlines.Add(inline);
            }

            // A fence left open at the end of input still emits its buffered lines. An empty open
            // fence adds nothing.
            if (inCode && codeBuf.Length > 0)
                doc.Blocks.Add(CodeParagraph(codeBuf.ToString(), muted));

            return doc;
        }

        /// <summary>
        /// list and ordered are passed by ref, so Render's state follows the list created here.
        /// Switching between bullet and numbered items starts a new List even without a blank line.
        /// </summary>
        static void AddToList(FlowDocument doc, ref List? list, ref bool ordered, string content, bool isOrdered, Brush muted, Brush border)
        {
            if (list == null || ordered != isOrdered)
            {
                list = new List
                {
                    MarkerStyle = isOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(16, 0, 0, 6),
                    Padding = new Thickness(0)
                };
                ordered = isOrdered;
                doc.Blocks.Add(list);
            }
            var p = MakeParagraph(content, muted, border);
            p.Margin = new Thickness(0, 1, 0, 1);
            list.ListItems.Add(new ListItem(p));
        }

        static Paragraph MakeParagraph(string content, Brush muted, Brush border)
        {
            var p = new Paragraph();
            foreach (var inline in BuildInline(content, muted))
                p.Inlines.Add(inline);
            return p;
        }

        /// <summary>
        /// The background is the muted color at alpha 0.1, which WithAlpha turns into byte 26.
        /// </summary>
        static Paragraph CodeParagraph(string code, Brush muted)
        {
            var codeRun = new Run(code.TrimEnd());
            return new Paragraph(codeRun)
            {
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 8),
                Padding = new Thickness(8, 6, 8, 6),
                Background = WithAlpha(muted, 0.1)
            };
        }

        /// <summary>
        /// Scans left to right and checks at each position for **bold**, `code`, then [label](url).
        /// A marker without a non-empty closing partner is copied as literal text, so "****" and
        /// "``" stay as written. Spans do not nest, so backticks inside bold appear literally.
        /// </summary>
        static List<Inline> BuildInline(string text, Brush muted)
        {
            var result = new List<Inline>();
            if (string.IsNullOrEmpty(text)) return result;

            int i = 0;
            var buf = new StringBuilder();
            var fontCode = new FontFamily("Consolas, Cascadia Mono, Courier New");

            while (i < text.Length)
            {
                if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
                {
                    int end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                    if (end > i + 2)
                    {
                        if (buf.Length > 0) { result.Add(new Run(buf.ToString())); buf.Clear(); }
                        result.Add(new Bold(new Run(text.Substring(i + 2, end - i - 2))));
                        i = end + 2;
                        continue;
                    }
                }
                if (text[i] == '`')
                {
                    int end = text.IndexOf('`', i + 1);
                    if (end > i + 1)
                    {
                        if (buf.Length > 0) { result.Add(new Run(buf.ToString())); buf.Clear(); }
                        result.Add(new Run(text.Substring(i + 1, end - i - 1)) { FontFamily = fontCode });
                        i = end + 1;
                        continue;
                    }
                }
                if (text[i] == '[')
                {
                    int end = text.IndexOf(']', i + 1);
                    if (end > i + 1 && end + 1 < text.Length && text[end + 1] == '(')
                    {
                        int urlEnd = text.IndexOf(')', end + 2);
                        if (urlEnd > end + 1)
                        {
                            if (buf.Length > 0) { result.Add(new Run(buf.ToString())); buf.Clear(); }
                            // The URL is dropped. Only the label is shown, wrapped in corner
                            // brackets and colored muted, and it is not clickable.
                            result.Add(new Run("「" + text.Substring(i + 1, end - i - 1) + "」") { Foreground = muted });
                            i = urlEnd + 1;
                            continue;
                        }
                    }
                }
                buf.Append(text[i]);
                i++;
            }
            if (buf.Length > 0) result.Add(new Run(buf.ToString()));
            return result;
        }

        /// <summary>
        /// Any brush that is not a SolidColorBrush falls back to gray. alpha 0.1 gives
        /// Math.Round(25.5) = 26.
        /// </summary>
        static SolidColorBrush WithAlpha(Brush brush, double alpha)
        {
            var c = brush is SolidColorBrush s ? s.Color : Colors.Gray;
            return new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B));
        }
    }
}
