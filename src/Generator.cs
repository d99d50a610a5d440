/*
 * Turns text with light markup and embedded HTML into typographically enhanced HTML. Generate
 * checks whether the input parses as XML, which only affects the reported status. It then
 * normalises line breaks, optionally turns =wiki= headings into h tags and runs Transform. After
 * that it post-processes the result (paragraphs in list items, a table of contents, list styles,
 * sourcecode markup) and appends a numbered list of the bracketed references that Transform
 * collected. Transform scans the text once, character by character, and decides each replacement
 * from the context field (a stack of open element names), the backquote and emphasis flags and a
 * local quote stack. Because this state lives in instance fields and the '[' case calls Transform
 * recursively, that case saves and restores the fields, and Generate is synchronized per instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.CompilerServices;

using BraroRen.TypograFix.Common;
using ValidationAspects;

namespace BraroRen.TypograFixImpl
{
    // HTML typography
    public class Generator : IGenerator
    {
        /// <summary>
        /// Elements whose content counts as code for InCode; both names also appear in unsuitable,
        /// so being inside one blocks the general replacements too.
        /// </summary>
        private readonly string[] codeTags = { "code", "pre" };
        /// <summary>
        /// Any of these names anywhere on the context stack makes CannotReplace true, so text
        /// between such tags is copied without typographic changes.
        /// </summary>
        private readonly string[] unsuitable = { "code", "pre", "script", "embed", "object" };
        /// <summary>
        /// Element names that never get a closing tag; the tag parser pops one of these right after
        /// pushing it, so a plain &lt;br&gt; does not stay open on the context stack.
        /// </summary>
        private readonly string[] voidTags = { "area", "base", "br", "col", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" };

        /// <summary>
        /// Set while between a pair of backquotes; CannotReplace reads it, so nothing inside inline
        /// code is rewritten.
        /// </summary>
        private bool backquoteOpen;
        /// <summary>
        /// Stack of open element names, innermost on top, created anew by each Transform call. Tag
        /// names are pushed as written in the input; Transform itself pushes "pre", "code" and "p".
        /// </summary>
        private Stack<string> context;
        /// <summary>
        /// One flag serves both em and strong: it records that an emphasis run is open, but not
        /// which tag opened it.
        /// </summary>
        private bool emphasisOpen;
        /// <summary>
        /// Raw texts of the bracketed references in order of appearance; entry k is anchored as
        /// Reference{k+1}. Transform replaces the list only when asked to create references;
        /// otherwise new entries are appended to what earlier calls on this instance left.
        /// </summary>
        private IList<string> references = new List<string>();

        /// <summary>
        ///  report whether changes made to the input text matter at the current position
        /// (i.e. whether we're in an element or entity that should not
        /// be changed)
        /// </summary>
        private bool InCode
        {
            get
            {
                // Scans the whole stack, not just the top, so an element nested inside <pre> still
                // counts as code.
                foreach (var s in context)
                    if (Array.IndexOf(codeTags, s.ToLower()) >= 0)
                        return true;

                return false;
            }
        }

        /// <summary>
        ///  report whether or not we're currently inside a paragraph element
        /// </summary>
        private bool InParagraph
        {
            get
            {
                // Only the innermost element is examined, so text inside <p><b> is not reported as
                // being in a paragraph.
                if (context.Count == 0) return false;
                return context.Peek().ToUpperInvariant() == "P";
            }
        }

        /// <summary>
        /// report whether or not any changes made are unsuitable at the current location
        /// (i.e. in structure like tags, links or code)
        /// </summary>
        private bool CannotReplace
        {
            get
            {
                if (backquoteOpen)
                    return true;

                // Any enclosing unsuitable element counts, however deep; for example, a <b> inside
                // <pre> is still blocked.
                foreach (var s in context)
                    if (Array.IndexOf(unsuitable, s.ToLowerInvariant()) >= 0)
                        return true;

                return false;
            }
        }



        /// <summary>
        /// Synchronized locks on the instance for the whole call, so two conversions on one
        /// Generator run one after another. This matters because Transform keeps its scan state and
        /// the reference list in instance fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public String Generate([NotNull]string text, ConversionOptions options, [GreaterThan(0d)]int timeoutMsec, 
            bool createReferences, out ConversionStatus status, out string conversionMessage)
        {
            string generated;

            try
            {
                // check that the source is well-formed xml
                string message;
                // A malformed input only changes the reported status and message; the conversion
                // below still runs.
                bool success = XmlIsWellFormed(text, out message);
                if (success)
                {
                    status = ConversionStatus.Success;
                    conversionMessage = "The conversion succeeded.";
                }
                else
                {
                    status = ConversionStatus.HTMLInvalid;
                    conversionMessage = "The conversion succeeded, but the input HTML is not well-formed." + Environment.NewLine + message;
                }

                // normalise line breaks
                text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n\n", "\n");

                // wiki-style headings
                if (options.WikiHeadings)
                    text = ProcessWikiHeadings(text);

                // By now every CR and CRLF break is a single '\n'. The one Replace pass on "\n\n"
                // joins pairs, so a run of four breaks becomes two, not one. createReferences
                // decides whether the reference list starts empty.
                text = Transform(text, options, timeoutMsec, createReferences);

                // force <p> inside <li>
                if (options.ForcePInsideLI)
                    text = text.Replace("<li>", "<li><p>").Replace("</li>", "</p></li>");

                // make a TOC if necessary
                var topLevel = int.MinValue;
                // GenerateToc also runs when only references are wanted, because its out value
                // topLevel sets the heading level of the reference label; the TOC text itself is
                // kept only when GenerateToc is set.
                if (options.GenerateToc || options.ReferenceStyle != ReferenceStyle.None)
                {
                    // topLevel becomes the smallest heading number found, or int.MaxValue when no
                    // numbered heading parsed.
                    var textWithToc = GenerateToc(text, options, out topLevel);
                    if (options.GenerateToc)
                        text = textWithToc;
                }

                // do we need to set list-style-type?
                text = text
                    .ReplaceIf("<ul>", string.Format("<ul style=\"list-style-type:{0}\">", options.UnorderedListStyleType.ToLowercaseCSS()),
                        options.UnorderedListStyleType != ListStyleType.Default)
                    .ReplaceIf("<ol>", string.Format("<ol style=\"list-style-type:{0}\">", options.OrderedListStyleType.ToLowercaseCSS()),
                        options.OrderedListStyleType != ListStyleType.Default);

                // convert <pre> blocks to [sourcecode] markup
                if (options.SyntaxHighlighterOptions == SyntaxHighlighterOptions.Codeproject)
                    text = text.Replace("<pre>", "[sourcecode lang=\"C#\"]").Replace("</pre>", "[/sourcecode]");

                // emit outside-links source at end
                HtmlBuilder linkText = null;
                // The references list was filled by the '[' case of Transform; with no entries,
                // linkText stays null and nothing is appended.
                if (options.ReferenceStyle != ReferenceStyle.None && references.Count > 0)
                {
                    // build another html file with all the references
                    linkText = new HtmlBuilder(Environment.NewLine);
                    if (options.RefLabel.IsNeitherNullNorEmpty())
                    {
                        // Example: headings h2 and h3 give topLevel 2, so the label becomes
                        // <h2>label</h2>; with no headings topLevel is int.MaxValue and the label
                        // is wrapped in <p> instead.
                        linkText.AppendLineIf(string.Format("<h{0}>{1}</h{0}>", topLevel, options.RefLabel), topLevel != int.MaxValue)
                            .AppendLineIf(string.Format("<p>{0}</p>", options.RefLabel), topLevel == int.MaxValue);
                    }

                    linkText.AppendLine("<ol>");

                    int i;
                    // Anchor names count from 1, matching the "#ReferenceN" links, which the '['
                    // case numbers by the list size right after adding. Each text is transformed
                    // on its own with a fixed 5000 ms limit and createReferences false, so the
                    // list being iterated is not replaced.
                    for (i = 0; i < references.Count; i++)
                        linkText.AppendFormat("  <li><a name=\"Reference{0}\"></a>", i + 1)
                            .Append(Transform(references[i], options, 5000, false)).AppendLine("</li>");

                    linkText.AppendLine("</ol>");
                }

                // The reference list goes after the document, while any TOC was already put in
                // front.
                generated = text + linkText.ToStringUnlessNull();
            }
            catch (TimeoutException)
            {
                // The timeout comes from Transform, either on the main text or on one of the
                // reference texts.
                status = ConversionStatus.Failed;
                conversionMessage = "Conversion failed due to timeout.";
                // text already holds the normalised line breaks and any steps finished before the
                // throw, so the returned text can differ from the input even on failure.
                generated = text;
            }
            catch (Exception e)
            {
                // Any other exception is reported with its message; the output is the partly
                // processed text, as with a timeout.
                status = ConversionStatus.Failed;
                conversionMessage = "Conversion failed." + Environment.NewLine + e.Message;
                generated = text;
            }

            return generated;
        }

        /// <summary>
        ///  search the input document looking for heading elements and adding a TOC as appropriate.
        /// </summary>
        /// <param name="text">text to format</param>
        /// <param name="options">options to use</param>
        /// <returns>the generated TOC</returns>
        private static string GenerateToc([NotNull]String text, ConversionOptions options, out int minLevel)
        {
            var headings = new List<HeadingEntry>();
            // Group 1 is the text between "<h" and the '>' before the heading text, and it must
            // parse as an int, so a heading with attributes like <h2 class=x> is skipped. The
            // closing tag only needs one character after "</h", and without Singleline the heading
            // must sit on one line.
            var regex = new Regex("<h([^<]+)>(.+)</h.>");
            var matches = regex.Matches(text);
            // Shared suffix counter: each duplicate tag text takes the next number, whichever
            // heading it repeats.
            var i = 0;


            foreach (Match match in matches)
            {
                int level;
                if (int.TryParse(match.Groups[1].Value, out level))
                {
                    var h = new HeadingEntry(level, match.Groups[2].Value);

                    // make sure the tag-text is uniquely named
                    var duplicate = false;
                    foreach (var v in headings)
                        if (v.SuggestedTagText == h.SuggestedTagText)
                            duplicate = true;

                    // Example: two headings with the same suggested text S; the first keeps S and
                    // the second becomes S0, and a later duplicate of any heading gets 1.
                    h.TagText = h.SuggestedTagText + (duplicate ? (i++).ToString() : string.Empty);

                    headings.Add(h);

                    // make a navigatable heading
                    var start = text.IndexOf(match.Groups[0].Value);
                    // The matches were found on the unmodified text, so their indexes go stale
                    // once text changes length, and the position is searched again instead. An
                    // earlier identical heading has already gained an <a name> and no longer
                    // matches, so IndexOf reaches the next untouched copy.
                    text = text.Remove(start, match.Groups[0].Value.Length).Insert(start,
                        string.Format("<h{0}><a name=\"{2}\"></a>{1}</h{0}>", level, h.Text, h.TagText));
                }
            }

            // make the TOC html
            minLevel = int.MaxValue;
            // With no parsed headings, the text comes back unchanged and minLevel stays
            // int.MaxValue.
            if (headings.Count > 0)
            {
                var toc = new HtmlBuilder();
                // -1 is below every parsed level, so the first heading opens the outer <ul>.
                var lastLevel = -1;
                var openLevels = new Stack<int>();
                foreach (var h in headings)
                {
                    // Each step deeper opens exactly one nested list, whatever the gap: h1
                    // followed by h3 nests one level, not two.
                    if (h.Level > lastLevel)
                    {
                        toc.AppendLine("<ul>").Indent();
                        openLevels.Push(h.Level);
                    }

                    // Going shallower closes the lists opened for deeper levels, never the
                    // outermost one. h1, h3 back to h1 closes the one list that h3 opened.
                    if (h.Level < lastLevel)
                        while (openLevels.Count > 1 && openLevels.Peek() > h.Level)
                        {
                            openLevels.Pop();
                            toc.Unindent().AppendLine("</ul>");
                        }

                    // Links point to the anchors inserted into the headings above, by TagText.
                    toc.AppendLine(string.Format("<li><a href=\"#{0}\">{1}</a></li>", h.TagText, h.Text));

                    minLevel = Math.Min(minLevel, h.Level);
                    lastLevel = h.Level;
                }

                // Lists still open at the end are closed using the builder's indent depth, which
                // rises with each <ul> and falls with each </ul>.
                while (toc.IndentLevel > 0)
                    toc.Unindent().AppendLine("</ul>");

                // The label heading uses the smallest level found, for example <h2> when the top
                // headings are h2.
                if (!string.IsNullOrEmpty(options.TocLabel))
                    toc.Insert(string.Format("<h{0}>{1}</h{0}>{2}", minLevel, options.TocLabel, Environment.NewLine), 0);

                // The TOC goes in front of the whole document.
                toc.Append(text);

                return toc.ToString();
            }

            return text;

        }

        private bool XmlIsWellFormed([NotNull]String xml, out string message)
        {
            try
            {
                var doc = new XmlDocument();
                // With no resolver, DTDs or other external resources referenced by the input are
                // not fetched while parsing.
                doc.XmlResolver = null;
                // The wrapper root lets plain text and several top-level elements count as
                // well-formed. XML knows only its five predefined entities, so HTML named entities
                // such as &nbsp; make this check fail.
                doc.LoadXml("<root>" + xml + "</root>");
                message = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                // The parser's message is passed on so Generate can append it to the conversion
                // message.
                message = e.Message;
                return false;
            }
        }

        // =heading1=
        // ==heading2==
        // ===heading3===
        // etc.
        internal static String ProcessWikiHeadings([NotNull]String text)
        {
            // Passes run from eight signs down to one. Each pass needs exactly i '=' at a line
            // start, then text with no '=', then i '='. Example: "==Intro==" matches only when i
            // is 2 and becomes <h2>Intro</h2>. The closing run is not anchored to the line end,
            // and the heading text may span lines, since [^=] matches '\n'.
            for (var i = 8; i > 0; i--)
            {
                // With RegexOptions.Multiline, '^' matches at the start of every line.
                var regex = new Regex(string.Format("^(={{{0}}})([^=]+)(={{{0}}})", i), RegexOptions.Multiline);
                var matches = regex.Matches(text);

                foreach (Match match in matches)
                {
                    // Replace rewrites every copy of the matched text anywhere in the document,
                    // not only the copy at the match position.
                    text = text.Replace(match.Groups[0].Value, string.Format("<h{0}>{1}</h{0}>", i, match.Groups[2].Value));
                }
            }
            return text;
        }

        /// <summary>
        /// sanitize HTML content, also replacing special characters with Unicode equivalents
        /// </summary>
        /// <param name="text">text to format</param>
        /// <param name="options">options to use</param>
        /// <returns>formatted string</returns>
        internal String Transform([NotNull]String text, ConversionOptions options, [GreaterThan(0d)]int timeoutMsec, bool createReferences)
        {
            // initialise state
            var totalchars = text.Length;
            // The timeout is measured from here and checked once per character in the main loop.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // The initial size allows half again the input length, since entities lengthen the
            // text.
            var textb = new HtmlBuilder((int)(totalchars * 1.5 + 1)); // much easier / faster to work with a stringbuilder
            // Every call starts a fresh element stack; a nested call from the '[' case therefore
            // replaces the caller's stack, which the caller saves and restores.
            context = new Stack<string>();

            // Only the top-level call from Generate can reset the list; the nested calls pass
            // false, so references already found survive.
            if(createReferences)
                references = new List<string>();

            backquoteOpen = emphasisOpen = false;

            // Empty input returns after the state reset, so the fields are still reinitialised.
            if (totalchars == 0)
                return string.Empty;

            // quotation stack
            var quotes = new Stack<char>();

            // our main index
            int i;

            // The quote stack is local, so quotes opened in one call never pair with quotes in
            // another. Cases may advance i themselves to consume look-ahead characters, and the
            // loop's ++i then moves past them.
            for (i = 0; i < totalchars; ++i)
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMsec)
                    throw new TimeoutException();

                var c = text[i];

                #region find and quote all the quotations
                // consider each individual character
                switch (c)
                {
                    case '\t':
                        // With SpacesPerTab 4, a tab becomes four &nbsp;. With zero or less, or at
                        // a protected spot, the tab character is kept.
                        if (!CannotReplace && options.SpacesPerTab >= 1)
                        {
                            for (var j = 0; j < options.SpacesPerTab; ++j)
                                textb.Append("&nbsp;"); // replace tab with soft spaces
                        }
                        else goto default;
                        break;


                    case '{':
                        // {{ }} collection replacement with <pre></pre>
                        if (!CannotReplace && options.DoubleCurlyToPre)
                        {
                            // Only a doubled brace opens a block; the pushed "pre" makes
                            // CannotReplace true until the matching "}}".
                            if (i + 1 != totalchars && text[i + 1] == '{')
                            {
                                textb.Append("<pre>");
                                ++i; // skip second '{'
                                context.Push("pre");
                            }
                            else goto default;
                        }
                        else goto default;
                        break;


                    case '}':
                        // Closing is checked only when "pre" is the innermost entry, so a "}}"
                        // with another element open inside the block, or outside any block, is
                        // copied as text. A "pre" pushed by a lowercase <pre> tag in the input
                        // qualifies as well.
                        if (context.Count > 0 && context.Peek() == "pre" && options.DoubleCurlyToPre)
                        {
                            // {{ }} collection replacement with <pre></pre>
                            if (i + 1 != totalchars && text[i + 1] == '}')
                            {
                                textb.Append("</pre>");
                                ++i; // skip second '}'
                                context.Pop();
                            }
                            else goto default;
                        }
                        else goto default;
                        break;




                    case '~':
                        // tilde-equal (replaced with the approximately-equal sign)
                        if (!CannotReplace && options.ConvertApprox)
                        {
                            // Example: "x ~= 3" gives "x &#8776; 3"; the '=' is skipped by ++i.
                            if (i + 1 < text.Length && text[i + 1] == '=')
                            {
                                textb.Append("&#8776;");
                                ++i;
                            }
                            else goto default;
                        }
                        else goto default;
                        break;


                    case 'x':
                        {
                            if (!CannotReplace)
                            {
                                // handle multplications
                                if (i > 0 && char.IsDigit(text[i - 1]) // 4x4
                                    && ((i + 1 < text.Length && (char.IsDigit(text[i + 1]) || char.IsWhiteSpace(text[i + 1]) || text[i + 1] == '<')) // 4x5, 4x 5
                                        || i + 1 == text.Length)) // 4x at the end of an paragraph
                                {
                                    textb.Append("&times;");
                                }
                                else goto default;
                            }
                            else goto default;
                        }
                        break;
#region Unicode
                    // Typographic characters already in the input are written as named entities
                    // unless the spot is protected.
                    case '‘':
                        if (!CannotReplace)
                            textb.Append("&lsquo;");
                        else goto default;
                        break;

                    case '’':
                        if (!CannotReplace)
                            textb.Append("&rsquo;");
                        else goto default;
                        break;

                    case '“':
                        if (!CannotReplace)
                            textb.Append("&ldquo;");
                        else goto default;
                        break;

                    case '”':
                        if (!CannotReplace)
                            textb.Append("&rdquo;");
                        else goto default;
                        break;

                    case '…':
                        if (!CannotReplace)
                            textb.Append("&hellip;");
                        else goto default;
                        break;

                    case '–':
                        if (!CannotReplace)
                            textb.Append("&ndash;");
                        else goto default;
                        break;
#endregion


                    case '[':
                        // strip extant reference marks and insert our own
                        if (!CannotReplace && options.ReferenceStyle != ReferenceStyle.None)
                        {
                            // find the end reference mark
                            var rend = -1;
                            // The search runs to the first ']' anywhere after the '[', across
                            // lines and tags.
                            for (var j = i; j < text.Length; ++j)
                            {
                                if (text[j] == ']')
                                {
                                    rend = j;
                                    break;
                                }
                            }

                            // generate a reference
                            if (rend != -1 && rend != i + 1)
                            {
                                // get the reference done
                                var reference = text.Substring(i+1, rend - i-1);
                                // Empty brackets "[]" and a '[' with no ']' fall to default and
                                // are copied. The stored text is the raw bracket content; Generate
                                // transforms it again for the list.
                                references.Add(reference);

                                // The nested Transform resets context, backquoteOpen and
                                // emphasisOpen, so they are saved here and restored right after;
                                // the outer stack object itself is kept, so the scan continues
                                // with its open elements. The nested output has its tags stripped
                                // to serve as a plain title attribute.
                                var outerState = (context, backquoteOpen, emphasisOpen);
                                var alt = Regex.Replace(Transform(reference, options, 5000, false), @"<(.|\n)*?>", String.Empty);
                                (context, backquoteOpen, emphasisOpen) = outerState;
                                // references.Count is the 1-based number of the entry just added.
                                // Example: the third bracket becomes [<a href="#Reference3"
                                // title="...">3</a>] in the default style.
                                switch (options.ReferenceStyle)
                                {
                                    default:
                                        textb.Append(string.Format("[<a href=\"#Reference{0}\" title=\"{1}\">{0}</a>]", 
                                            references.Count, alt));
                                        break;

                                    case ReferenceStyle.Sup:
                                        textb.Append(string.Format("<sup><small><a href=\"#Reference{0}\" title=\"{1}\">{0}</a></small></sup>",
                                            references.Count, alt));
                                        break;
                                }

                                // Setting i to the ']' makes the loop's ++i resume after it, so
                                // the bracket content is never scanned by this loop.
                                i = rend;
                            }
                            else
                                goto default;
                        }
                        else
                            goto default;

                        break;


                    case '`':
                        // Opening is refused inside code or pre, so a backquote in a {{ }} block
                        // stays literal. Closing is allowed even though the pushed "code" makes
                        // InCode true, and it pops the innermost entry, expected to be the "code"
                        // pushed on opening.
                        if ((!InCode || backquoteOpen) && options.BackquoteToCode)
                        {
                            if (backquoteOpen)
                            {
                                textb.Append("</code>");
                                context.Pop();
                            }
                            else
                            {
                                textb.Append("<code>");
                                context.Push("code");
                            }
                            backquoteOpen = !backquoteOpen;
                        }
                        else
                            goto default;
                        break;


                    case '*':
                        if (CannotReplace)
                            goto default;

                        // The closing tag is picked only by whether this mark is doubled: "**"
                        // closes with </strong>, and a single '*' with </em>.
                        if (emphasisOpen)
                        {
                            if (i + 1 != totalchars && text[i + 1] == '*')
                            {
                                textb.Append("</strong>");
                                i++;
                            }
                            else
                                textb.Append("</em>");
                            emphasisOpen = !emphasisOpen;
                        }
                        else
                        {
                            // An opening mark right after a letter or digit stays literal, so
                            // "2*3" and "a*b" are not emphasis; closing marks have no such check.
                            if (i != 0 && char.IsLetterOrDigit(text[i - 1]))
                                goto default;

                            if (i + 1 != totalchars && text[i + 1] == '*')
                            {
                                textb.Append("<strong>");
                                i++;
                            }
                            else
                                textb.Append("<em>");
                            emphasisOpen = true;
                        }
                        break;


                    // There are three outcomes. In code or pre with the escape option, '<' becomes
                    // &lt; unless it begins "</pre" (checked only when four more characters
                    // follow), so the closing pre tag still reaches the parser. Elsewhere, where
                    // replacing is allowed, a '<' that ends the text or is followed by neither '/'
                    // nor a letter is escaped, as in "a < b" or "<3". Anything else is read as a
                    // tag and tracked on the context stack.
                    case '<':
                        // escape '<' in code, except where it closes a pre tag
                        if (i + 4 < text.Length && (text[i+1] != '/' || text[i+2] != 'p' || text[i+3] != 'r' || text[i+4] != 'e')
                            && InCode && options.EscapeLessGreaterInCode)
                            textb.Append("&lt;");

                        // at end of row of bracket pointing to something else?
                        else if (!CannotReplace && (i + 1 == text.Length || (i + 1 < text.Length && text[i + 1] != '/' && !char.IsLetter(text[i + 1]))))
                            textb.Append("&lt;");

                        // maybe it's a tag, in which case use for context
                        else
                        {
                            // The tag is copied through character by character while its name
                            // collects in sb; the name is pushed at the first whitespace or at
                            // '>', whichever comes first.
                            textb.Append('<');
                            var sb = new StringBuilder();
                            var pushed = false;
                            while (++i < text.Length)
                            {
                                textb.Append(text[i]);

                                // Quoted attribute values are copied whole, so '/', '>' or
                                // whitespace inside them are not read as tag syntax, and quotes
                                // inside a parsed tag do not reach the smart-quote cases.
                                if (text[i] == '"')
                                {
                                    if (i + 1 < text.Length)
                                        do
                                        {
                                            ++i;
                                            if (i >= text.Length) break;
                                            textb.Append(text[i]);
                                        }
                                        while (text[i] != '"');
                                }
                                else if (char.IsWhiteSpace(text[i]) && !pushed)
                                {
                                    // Only the name before the first whitespace is pushed; later
                                    // attribute text keeps going into sb but is not pushed.
                                    context.Push(sb.ToString());
                                    pushed = true;
                                }
                                else if (text[i] == '/')
                                {
                                    // A '/' pops the innermost tracked element for a closing tag
                                    // or a pushed name ("<br />"), but not for a name that was
                                    // never pushed ("<br/>"). An empty stack is tolerated.
                                    var selfClosed = sb.Length > 0 && !pushed;
                                    sb = new StringBuilder();
                                    try
                                    {
                                        if (!selfClosed) context.Pop();
                                    }
                                    catch (InvalidOperationException)
                                    {
                                    }
                                    // The rest of a closing tag is copied up to '>', which the
                                    // default case then writes after the goto; a closing tag is
                                    // therefore never pushed. If the text ends first, the loop
                                    // stops without a '>'.
                                    while (++i < text.Length)
                                    {
                                        if (text[i] == '>') goto default;
                                        textb.Append(text[i]);
                                        Console.WriteLine("Appended internally " + text[i]);
                                    }
                                }
                                else if (text[i] == '>')
                                {
                                        // Example: "<p>" pushes "p"; "<br>" pushes "br", and the
                                        // void check pops it again at once, leaving the stack as
                                        // before.
                                        if (!pushed) context.Push(sb.ToString());
                                        // void elements such as <br> have no closing tag
                                        if (Array.IndexOf(voidTags, context.Peek().ToLowerInvariant()) >= 0) context.Pop();
                                        break;
                                }
                                else
                                    sb.Append(text[i]);
                            }
                        }
                        break;


                    // Inside code or pre with the escape option, '>' becomes &gt; unless it is the
                    // last character or is followed by '/'. A '>' that ends a parsed tag is
                    // consumed by the tag parser and never reaches this case.
                    case '>':
                        // escape '>' in code unless at the end of text
                        if (i + 1 != text.Length && text[i + 1] != '/' && InCode && options.EscapeLessGreaterInCode)
                            textb.Append("&gt;");
                        else goto default;
                        break;

                    case '-':
                        // replace ' - ' with &ndash;, '--' with &mdash; and '--&gt;' with &rarr;
                        if (!CannotReplace)
                        {
                            // Spaced hyphen: " - " becomes " &ndash; " with both spaces kept,
                            // since they are copied separately.
                            if (i > 0 && i + 1 < text.Length && text[i - 1] == ' ' && text[i + 1] == ' ')
                                textb.Append("&ndash;");
                            else if (i + 1 < text.Length && text[i + 1] == '-')
                            {
                                // A doubled hyphen is an em dash unless '&' follows, so that the
                                // arrow form can be checked; "--" at the very end also becomes
                                // &mdash;. Only the escaped form "--&gt;" turns into &rarr;, so a
                                // raw "-->" gives an em dash followed by '>'. A "--&" not followed
                                // by "gt;" keeps both hyphens.
                                if (i + 2 == text.Length || text[i + 2] != '&')
                                {
                                    textb.Append("&mdash;");
                                    ++i;
                                }
                                else if (i + 5 < text.Length && text[i + 1] == '-' && text[i + 2] == '&' && text[i + 3] == 'g' && text[i + 4] == 't' && text[i + 5] == ';')
                                {
                                    textb.Append("&rarr;");
                                    // Skips the second hyphen and the four characters of "&gt;".
                                    i += 5;
                                }
                                else goto default;
                            }
                            else goto default;
                        }
                        else goto default;
                        break;

                    // The test needs "==&gt;": two equals signs and the escaped greater-than, six
                    // characters, hence the bound i + 5.
                    case '=':
                        // replace '=>' with '&rArr;'
                        if (!CannotReplace && i + 5 < totalchars && text[i+1] == '=' && text[i+2] == '&' && text[i+3] == 'g' && text[i+4] == 't' && text[i+5] == ';')
                        {
                            textb.Append("&rArr;");
                            i += 5;
                        }
                        else goto default;
                        break;

                    // (c), (r) and (tm)
                    // replace '&' with '&amp;' (but not '&amp;')
                    case '(':
                    case '&':
                        // '&&' binds tighter than '||': '(' needs a replaceable spot, while '&' is
                        // also handled inside code even though CannotReplace is then true.
                        if (!CannotReplace || c == '&' && InCode)
                        {
                            if (c == '(')
                            {
                                // Examples: "(c)" or "(C)" becomes &copy;, "(r)" becomes &reg; and
                                // "(tm)" becomes &#8482;, and i moves to the closing parenthesis.
                                // Other text after '(' is copied as is.
                                if (i + 2 < text.Length)
                                {
                                    if (text[i + 2] == ')')
                                    {
                                        if (char.ToLower(text[i + 1]) == 'c')
                                        {
                                            textb.Append("&copy;");
                                            i += 2;
                                        }
                                        else if (char.ToLower(text[i + 1]) == 'r')
                                        {
                                            textb.Append("&reg;");
                                            i += 2;
                                        }
                                        else goto default;
                                    }
                                    else if (i + 3 < text.Length && char.ToLower(text[i + 1]) == 't' && char.ToLower(text[i + 2]) == 'm' && char.ToLower(text[i + 3]) == ')')
                                    {
                                        textb.Append("&#8482;");
                                        i += 3;
                                    }
                                    else goto default;
                                }
                                else goto default;
                            }
                            else // if c == '&'
                            {
                                // The grouping is (next is '<' or a space) or InCode. Inside code,
                                // every '&' becomes &amp; whatever follows. Elsewhere only a '&'
                                // before '<' or a space does; apart from the arrow forms below,
                                // others such as existing entities, or a '&' ending the text, are
                                // copied unchanged.
                                if (i + 1 < text.Length && (text[i + 1] == '<' || text[i + 1] == ' ') || InCode)
                                    textb.Append("&amp;");
                                else if (i + 5 < text.Length && text[i + 1] == 'l' && text[i + 2] == 't' && text[i + 3] == ';')
                                {
                                    // Escaped arrows: "&lt;--" gives &larr; and "&lt;==" gives
                                    // &lArr;, skipping the five characters after '&'.
                                    if (text[i + 4] == '-' && text[i + 5] == '-')
                                    {
                                        textb.Append("&larr;");
                                        i += 5;
                                    }
                                    else if (text[i + 4] == '=' && text[i + 5] == '=')
                                    {
                                        textb.Append("&lArr;");
                                        i += 5;
                                    }
                                    else goto default;
                                }
                                else goto default;
                            }
                        }
                        else goto default;
                        break;


                    case '+':
                        // replace '+-' with '&plusmn;'
                        if (!CannotReplace && options.ConvertPM && i + 1 != text.Length && text[i + 1] == '-')
                        {
                            // Example: "+-5" becomes "&plusmn;5" when ConvertPM is set.
                            textb.Append("&plusmn;");
                            i++;
                        }
                        else goto default;
                        break;



                    // Example: "m^2" becomes "m&sup2;", while "^4" or a '^' at the end is copied
                    // as is.
                    case '^':
                        // simple superscripts - '^1' '^2', '^3'
                        if (!CannotReplace && options.ConvertSuper && (i + 1 != text.Length && "123".IndexOf(text[i + 1]) != -1))
                        {
                            // Only 1, 2 and 3 have named entities (&sup1; to &sup3;), which is why
                            // only those digits qualify.
                            textb.Append("&sup" + text[i + 1] + ";");
                            i++;
                        }
                        else goto default;
                        break;




                    // swedish/finnish diacritics
                    case '#':
                        // Works on output already written: the letter before '#' was copied by the
                        // default case, so it is the builder's last character and is swapped in
                        // place there. The '#' and the digit are dropped by ++i. The letter itself
                        // is checked in the input.
                        if (!CannotReplace && options.DiactricsOptions == DiactricsOptions.BothAlt)
                        {
                            if (i > 0 && i + 1 != totalchars)
                            {
                                // o#2 -> ö
                                if (text[i - 1] == 'o' && text[i + 1] == '2')
                                {
                                    textb.Replace('o', 'ö', textb.Length - 1, 1);
                                    ++i;
                                }
                                // O#2 -> Ö
                                else if (text[i - 1] == 'O' && text[i + 1] == '2')
                                {
                                    textb.Replace('O', 'Ö', textb.Length - 1, 1);
                                    ++i;
                                }
                                // a#1 -> å
                                else if (text[i - 1] == 'a' && text[i + 1] == '1')
                                {
                                    textb.Replace('a', 'å', textb.Length - 1, 1);
                                    ++i;
                                }
                                // A#1 -> Å
                                else if (text[i - 1] == 'A' && text[i + 1] == '1')
                                {
                                    textb.Replace('A', 'Å', textb.Length - 1, 1);
                                    ++i;
                                }
                                // a#2 -> ä
                                else if (text[i - 1] == 'a' && text[i + 1] == '2')
                                {
                                    textb.Replace('a', 'ä', textb.Length - 1, 1);
                                    ++i;
                                }
                                // A#2 -> Ä
                                else if (text[i - 1] == 'A' && text[i + 1] == '2')
                                {
                                    textb.Replace('A', 'Ä', textb.Length - 1, 1);
                                    ++i;
                                }
                                else goto default;
                            }
                            else goto default; // i == 0 or i + 1 == totalchars
                        }
                        else goto default;
                        break;




                    // Example: "me@host" becomes "me/a&tau;/host".
                    case '@':
                        // replace global '@' with '/a&tau;/'
                        if (!CannotReplace && options.ObfuscateAt)
                            textb.Append("/a&tau;/");
                        else goto default;
                        break;




                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // The whole run of digits and commas from i is read ahead; when no ordinal
                        // suffix follows, only the current digit is copied, and the next digit
                        // rescans the rest of the run.
                        if (!CannotReplace)
                        {
                            // grab the digits
                            var sbuild = new StringBuilder();
                            int j;
                            for (j = i; j < text.Length; ++j)
                            {
                                // allow commas too
                                if (!char.IsDigit(text[j]) && text[j] != ',') break;
                                sbuild.Append(text[j]);
                            }

                            // at least two more chars to go
                            if (j + 1 < text.Length)
                            {
                                // 1st, 2nd, 3rd
                                var t = sbuild.ToString();
                                // Only the last character of the run is compared, and "th" accepts
                                // any ending: "21st" gives 21<sup>st</sup> and "4th" gives
                                // 4<sup>th</sup>, while "1,000st" stays literal because the run
                                // ends in '0'.
                                var lastChar = t[t.Length - 1];
                                if (lastChar == '1' && text[j] == 's' && text[j + 1] == 't')
                                {
                                    textb.Append(sbuild + "<sup>st</sup>");
                                    // Worked example for "21st": the run is two characters, so i
                                    // moves by 2 and then 1 to land on 't', and the loop's ++i
                                    // passes it.
                                    i += sbuild.Length;
                                    i += 1;
                                }
                                else if (lastChar == '2' && text[j] == 'n' && text[j + 1] == 'd')
                                {
                                    textb.Append(sbuild + "<sup>nd</sup>");
                                    i += sbuild.Length;
                                    i += 1;
                                }
                                else if (lastChar == '3' && text[j] == 'r' && text[j + 1] == 'd')
                                {
                                    textb.Append(sbuild + "<sup>rd</sup>");
                                    i += sbuild.Length;
                                    i += 1;
                                }
                                else if (text[j] == 't' && text[j + 1] == 'h')
                                {
                                    textb.Append(sbuild + "<sup>th</sup>");
                                    i += sbuild.Length;
                                    i += 1;
                                }
                                else goto default;
                            }
                            else goto default; // just a number at the end
                        }
                        else goto default;
                        break;



                    // On a line holding only the dots, with optional spaces or tabs around them,
                    // three dots become a vertical ellipsis (&#8942;); otherwise they become
                    // &hellip; where replacing is allowed. Example: "wait..." gives wait&hellip;,
                    // while a line of "  ..." gives the vertical form.
                    case '.':
                        // handle ellipsis; on a line of its own (allow space and tab) it becomes a vertical ellipsis
                        if (i + 2 < text.Length && text[i + 1] == '.' && text[i + 2] == '.')
                        {
                            // allow spaces and tabs before or after
                            if(i > 0 && i + 3 <= text.Length)
                            {
                                // The vertical form is not tried at the very start of the text,
                                // since i must be above zero; "..." there becomes &hellip;.
                                var validBefore = true; // true until a non-space is found
                                var validAfter = true;

                                // see if the current position can still signal valid padding...
                                for (var j = i - 1; j >= 0; --j)
                                {
                                    // Scans back to the nearest line break: spaces and tabs keep
                                    // the flag true, and any other character clears it and stops
                                    // the scan. Generate has already turned every break into '\n',
                                    // which Environment.NewLine contains on both Windows and Unix.
                                    validBefore &= (Environment.NewLine + " \t").Contains(text[j].ToString());
                                    if (Environment.NewLine.Contains(text[j].ToString()) || !validBefore)
                                        break;
                                }

                                // The same scan runs forward from the character after the dots;
                                // reaching the end of the text without a break also counts as
                                // valid.
                                for (var j = i + 3; j < totalchars; ++j)
                                {
                                    validAfter &= (Environment.NewLine + " \t").Contains(text[j].ToString());
                                    if (Environment.NewLine.Contains(text[j].ToString()) || !validAfter)
                                        break;
                                }

                                if (validAfter)
                                {
                                    if (validBefore)
                                    {
                                        textb.Append("&#8942;");
                                        i += 2;
                                        continue;
                                    }
                                }
                            }

                            if (CannotReplace)
                                goto default;

                            textb.Append("&hellip;");
                            i += 2;
                        }
                        else goto default;
                        break;




                    case '\'':
                        // single quotes and double quotes are less simple, need some smarts
                        if (!CannotReplace)
                        {
                            // it only an apostrophe if it's sandwiched between letters
                            if (i > 0 && i + 1 < text.Length &&
                                char.IsLetterOrDigit(text[i - 1]) && char.IsLetterOrDigit(text[i + 1]))
                            {
                                // Example: "don't" gets &rsquo; whatever the quote stack holds, so
                                // an apostrophe inside a quotation does not close it.
                                textb.Append("&rsquo;"); // apply apostrophe
                            }
                            else if (quotes.Count > 0 && quotes.Peek() == c) // got a closing quote
                            {
                                // A closing single quote needs a single quote on top of the shared
                                // stack, so a double quote opened later must close first.
                                textb.Append("&rsquo;");
                                quotes.Pop();
                            }
                            else if (i + 1 < text.Length && text[i + 1] == ' ') // singular apostrophe
                            {
                                // A quote followed by a space with no single quote open, as in
                                // "the boys' room", is treated as an apostrophe and pushes
                                // nothing.
                                textb.Append("&rsquo;");
                            }
                            else // got to be an opening quote
                            {
                                // Anything else opens a quote, including a quote at the very end
                                // of the text.
                                textb.Append("&lsquo;");
                                quotes.Push('\'');
                            }
                        }
                        else goto default;
                        break;


                    case '"':
                        if (!CannotReplace)
                        {
                            // Double quotes alternate by the stack top: with '"' on top this one
                            // closes; otherwise it opens, even while a single quote is still open
                            // inside.
                            if (quotes.Count > 0 && quotes.Peek() == c) // got a closing quote
                            {
                                if (options.AngledDoubleQuotes)
                                    textb.Append("»");
                                else
                                    textb.Append("&rdquo;");
                                quotes.Pop();
                            }
                            else
                            {
                                if (options.AngledDoubleQuotes)
                                    textb.Append("«");
                                else
                                    textb.Append("&ldquo;");
                                quotes.Push('"');
                            }
                        }
                        else goto default;
                        break;

                    // Every case falls back here to copy the character, so the paragraph logic
                    // below only sees characters no case rewrote; a line starting with a tag, a
                    // smart quote or an emphasis '*' neither closes nor opens a paragraph.
                    default:
                        // drop control characters other than line breaks and tabs
                        if (!CannotReplace && char.IsControl(text[i]) && c != '\t' && !Environment.NewLine.Contains(text[i].ToString())) 
                            continue;

                        // add autoparagraphs if they're enabled and we're in a good place
                        if (options.AutoParagraphs && !CannotReplace)
                        {
                            // Paragraph boundaries are line starts: on each new line an open
                            // innermost <p> is closed, and a new one opens only if the line begins
                            // with a letter or digit. Example: "Hi\nthere" gives <p>, Hi, newline,
                            // </p>, <p>, there, and the last </p> comes from the final stack
                            // unwinding.
                            if (i == 0 || text[i - 1] == '\n')
                            {
                                if (InParagraph) // close last paragraph and start new paragraph
                                {
                                    textb.AppendLine("</p>");
                                    // InParagraph has just confirmed that "p" is on top, so this
                                    // loop pops nothing and the Pop after it removes that entry.
                                    while (context.Peek().ToUpperInvariant() != "P")
                                        context.Pop();
                                    context.Pop();
                                }

                                // openings
                                if (char.IsLetterOrDigit(text[i]))
                                {
                                    textb.AppendLine("<p>");
                                    context.Push("p");
                                }
                            }
                        }

                        // by default, we copy the char across
                        textb.Append(text[i]);

                        break;
                }
                #endregion
            }

            // close off all the html things in the correct order
            while (context.Count > 0)
                textb.AppendFormat("</{0}>", context.Pop());

            stopwatch.Stop();

            // The output already ends with closing tags for every element still on the stack,
            // innermost first, using the names as pushed. This includes tags opened in the input
            // and left open, a "pre" from an unclosed "{{" and the "code" of an open backquote.
            return textb.ToString();
        }
    }
}
