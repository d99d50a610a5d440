/*
 * Exercises Generator.Generate end to end: each test feeds a short input under some
 * ConversionOptions and compares the exact HTML that comes back. Convert makes the call with a
 * 5000 ms timeout, references on and empty options by default, and asserts only that the status is
 * not Failed, so output flagged HTMLInvalid still passes. The Status test calls Generate directly
 * to check each status and its message.
 */
using BraroRen.TypograFix.Common;
using BraroRen.TypograFixImpl;
using Xunit;

namespace BraroRen.TypograFixTests
{
    // one test a job of Generator.Generate, with the faults seen in it
    public class GeneratorTests
    {
        /// <summary>
        /// Passing a generator lets a test reuse one instance across calls, as References does for
        /// empty input after an earlier conversion.
        /// </summary>
        private static string Convert(string text, ConversionOptions options = null, Generator generator = null)
        {
            ConversionStatus status;
            string message;
            var html = (generator ?? new Generator()).Generate(text, options ?? new ConversionOptions(), 5000, true, out status, out message);
            Assert.NotEqual(ConversionStatus.Failed, status);
            return html;
        }

        [Fact]
        public void PlainTextGetsTypography()
        {
            Assert.Equal("He said &ldquo;hello&rdquo; &mdash; it&rsquo;s 4&times;4 &copy; 21<sup>st</sup> &hellip; &lsquo;bye&rsquo;",
                Convert("He said \"hello\" -- it's 4x4 (c) 21st ... 'bye'"));
            // Arrows written with escaped &gt; and &lt; map to arrow entities, while a bare & is
            // escaped to &amp;.
            Assert.Equal("a &rarr; b &larr; c &rArr; d &lArr; e &amp; f", Convert("a --&gt; b &lt;-- c ==&gt; d &lt;== e & f"));
            // an apostrophe before a space opens no quote
            Assert.Equal("&ldquo;the dogs&rsquo; bowl&rdquo; and &lsquo;x&rsquo;", Convert("\"the dogs' bowl\" and 'x'"));
        }

        [Fact]
        public void OptionalConversions()
        {
            var options = new ConversionOptions
            {
                ConvertApprox = true, ConvertPM = true, ConvertSuper = true, SpacesPerTab = 2,
                AngledDoubleQuotes = true, ObfuscateAt = true, DiactricsOptions = DiactricsOptions.BothAlt
            };
            // Each enabled option maps one form: ~= to &#8776;, +- to &plusmn;, ^2 to &sup2;, each
            // tab to two &nbsp; because SpacesPerTab is 2, and straight double quotes to angled
            // ones.
            Assert.Equal("&#8776; &plusmn; x&sup2; &nbsp;&nbsp;&nbsp;&nbsp;«q» a/a&tau;/b Göteborg",
                Convert("~= +- x^2 \t\t\"q\" a@b Go#2teborg", options));
            // With default options the same input comes back untouched, tab included, so all of
            // these conversions apply only when switched on.
            Assert.Equal("~= +- x^2 a@b Go#2teborg\tz", Convert("~= +- x^2 a@b Go#2teborg\tz"));
        }

        [Fact]
        public void MarkupShortcuts()
        {
            var options = new ConversionOptions { BackquoteToCode = true, DoubleCurlyToPre = true };
            // A single asterisk emphasizes only when it wraps a word, so 2*3 stays as it is. Text
            // inside backquotes and double braces keeps its -- undashed, and single braces are
            // left alone.
            Assert.Equal("<code>a--b</code> <em>em</em> <strong>strong</strong> 2*3 <pre>x--y</pre> {a}",
                Convert("`a--b` *em* **strong** 2*3 {{x--y}} {a}", options));
            // AutoParagraphs wraps each input line in a p element, and the last closing tag
            // follows its text directly.
            Assert.Equal("<p>\none\n</p>\n<p>\ntwo</p>", Convert("one\ntwo", new ConversionOptions { AutoParagraphs = true }));
            // a void element inside a paragraph is not left open, nor does it close the paragraph
            Assert.Equal("<p>\none<br>two<br/>x\n</p>\n<p>\nthree</p>", Convert("one<br>two<br/>x\nthree", new ConversionOptions { AutoParagraphs = true }));
        }

        [Fact]
        public void CodeIsLeftAlone()
        {
            // Inside code and pre, dashes, (c) and the ellipsis stay as typed, though a bare &
            // inside code is still escaped; typography resumes after the closing tag.
            Assert.Equal("<code>a -- (c) &amp; \"b\"</code> <pre>x...y</pre> e &mdash; f",
                Convert("<code>a -- (c) & \"b\"</code> <pre>x...y</pre> e -- f"));
            // a tag with attributes is tracked once, so the code ends at its closing tag
            Assert.Equal("<code class=\"x\" id=\"y\">a--b</code> c&mdash;d", Convert("<code class=\"x\" id=\"y\">a--b</code> c--d"));
            // Script content is not scanned for emphasis either.
            Assert.Equal("<script>a *b*</script> <em>c</em>", Convert("<script>a *b*</script> *c*"));
            // EscapeLessGreaterInCode escapes < and > inside pre, and && becomes &amp;&amp; as
            // well.
            Assert.Equal("<pre>if (a &lt; b &amp;&amp; c &gt; d) x</pre>",
                Convert("<pre>if (a < b && c > d) x</pre>", new ConversionOptions { EscapeLessGreaterInCode = true }));
        }

        [Fact]
        public void WikiHeadings()
        {
            // One equals sign on each side gives h1 and two give h2, and the line breaks stay.
            Assert.Equal("<h1>One</h1>\n<h2>Two</h2>\n<h1>Three</h1>\n", Convert("=One=\n==Two==\n=Three=\n", new ConversionOptions { WikiHeadings = true }));
        }

        [Fact]
        public void TableOfContents()
        {
            var options = new ConversionOptions { GenerateToc = true, TocLabel = "Contents" };
            // Repeated heading texts get 0, 1 and so on appended to the anchor, while the first
            // keeps the bare name. Each heading gains an a name anchor, a deeper level nests an
            // indented ul, and TocLabel becomes an h1 above the list; without it the output starts
            // at the ul.
            Assert.Equal("<h1>Contents</h1>\n<ul>\n  <li><a href=\"#Intro\">Intro</a></li>\n  <ul>\n    <li><a href=\"#PartA\">Part A</a></li>\n  </ul>\n"
                + "  <li><a href=\"#Intro0\">Intro</a></li>\n  <li><a href=\"#Intro1\">Intro</a></li>\n</ul>\n"
                + "<h1><a name=\"Intro\"></a>Intro</h1>\n<h2><a name=\"PartA\"></a>Part A</h2>\n"
                + "<h1><a name=\"Intro0\"></a>Intro</h1>\n<h1><a name=\"Intro1\"></a>Intro</h1>",
                Convert("<h1>Intro</h1>\n<h2>Part A</h2>\n<h1>Intro</h1>\n<h1>Intro</h1>", options));
            // going back up closes only the list that the deeper heading opened
            Assert.StartsWith("<ul>\n  <li><a href=\"#A\">A</a></li>\n  <ul>\n    <li><a href=\"#B\">B</a></li>\n  </ul>\n  <li><a href=\"#C\">C</a></li>\n</ul>\n<h1>",
                Convert("<h1>A</h1>\n<h3>B</h3>\n<h1>C</h1>", new ConversionOptions { GenerateToc = true }));
        }

        [Fact]
        public void References()
        {
            var options = new ConversionOptions { ReferenceStyle = ReferenceStyle.Bracketed, RefLabel = "Refs" };
            // Each bracketed text becomes a numbered link whose title repeats the text, and the
            // numbered list goes after the text under RefLabel.
            Assert.Equal("<h2>T</h2>\nText [<a href=\"#Reference1\" title=\"a ref\">1</a>] and [<a href=\"#Reference2\" title=\"b\">2</a>]."
                + "<h2>Refs</h2>\n<ol>\n  <li><a name=\"Reference1\"></a>a ref</li>\n  <li><a name=\"Reference2\"></a>b</li>\n</ol>\n",
                Convert("<h2>T</h2>\nText [a ref] and [b].", options));

            options = new ConversionOptions { ReferenceStyle = ReferenceStyle.Sup, RefLabel = "Refs" };
            // Reference text goes through typography too: the spaced hyphen becomes &ndash; in
            // both the title and the list.
            Assert.Equal("Text <sup><small><a href=\"#Reference1\" title=\"a &ndash; ref\">1</a></small></sup>."
                + "<p>Refs</p>\n<ol>\n  <li><a name=\"Reference1\"></a>a &ndash; ref</li>\n</ol>\n",
                Convert("Text [a - ref].", options));

            // the title's own conversion leaves the emphasis and paragraphs around it open
            Assert.StartsWith("<em>see <sup><small><a href=\"#Reference1\" title=\"x\">1</a></small></sup> here</em> ok<p>Refs</p>",
                Convert("*see [x] here* ok", options));
            // The two Contains checks fix where the paragraph tags fall around the sup links and
            // the references list when AutoParagraphs is on.
            var paragraphs = Convert("Line one [see x]\nLine two [y]", new ConversionOptions { ReferenceStyle = ReferenceStyle.Sup, AutoParagraphs = true });
            Assert.Contains("</sup>\n</p>\n<p>\nLine two <sup>", paragraphs);
            Assert.Contains("</sup></p><ol>", paragraphs);

            // empty text, on a new generator or after references, gives no references
            var generator = new Generator();
            Assert.Equal("", Convert("", options, generator));
            // A reference is produced on the same generator before the empty-input check repeats.
            Convert("Line one [see x]", options, generator);
            Assert.Equal("", Convert("", options, generator));
        }

        [Fact]
        public void OutputOptions()
        {
            var options = new ConversionOptions
            {
                UnorderedListStyleType = ListStyleType.Square, OrderedListStyleType = ListStyleType.LowerRoman,
                ForcePInsideLI = true, SyntaxHighlighterOptions = SyntaxHighlighterOptions.Codeproject
            };
            // List style enums become inline list-style-type styles with the keywords
            // ToLowercaseCSS gives. ForcePInsideLI wraps item text in p, and the Codeproject
            // highlighter turns pre into a sourcecode block marked C#.
            Assert.Equal("<ul style=\"list-style-type:square\"><li><p>a</p></li></ul><ol style=\"list-style-type:lower-roman\"><li><p>b</p></li></ol>"
                + "[sourcecode lang=\"C#\"]x[/sourcecode]",
                Convert("<ul><li>a</li></ul><ol><li>b</li></ol><pre>x</pre>", options));
        }

        [Fact]
        public void Status()
        {
            ConversionStatus status;
            string message;
            var generator = new Generator();

            // Well-formed input gives Success.
            generator.Generate("<p>a</p>", new ConversionOptions(), 5000, true, out status, out message);
            Assert.Equal(ConversionStatus.Success, status);

            // This input is reported as not well-formed, yet the converted text still comes back,
            // with status HTMLInvalid and a message giving the parse position.
            Assert.Equal("a &amp; b &nbsp;", generator.Generate("a & b &nbsp;", new ConversionOptions(), 5000, true, out status, out message));
            Assert.Equal(ConversionStatus.HTMLInvalid, status);
            Assert.StartsWith("The conversion succeeded, but the input HTML is not well-formed.\n", message);
            Assert.Contains("Line 1, position", message);

            // A 1 ms timeout on 30000 characters ends in Failed with the fixed timeout message.
            generator.Generate(new string('1', 30000), new ConversionOptions(), 1, true, out status, out message);
            Assert.Equal(ConversionStatus.Failed, status);
            Assert.Equal("Conversion failed due to timeout.", message);
        }
    }
}
