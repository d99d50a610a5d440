/*
 * Holds the switches, labels and styles that Generator.Generate reads. A new instance has every
 * bool false, SpacesPerTab 0, both labels null and each enum at its first member, such as None or
 * Default.
 */
namespace BraroRen.TypograFix.Common
{
    // settings for Generator.Generate; every option is off by default
    public class ConversionOptions
    {
        public bool WikiHeadings { get; set; }
        public bool ForcePInsideLI { get; set; }
        public bool GenerateToc { get; set; }
        public bool DoubleCurlyToPre { get; set; }
        public bool ConvertApprox { get; set; }
        public bool ConvertPM { get; set; }
        public bool ConvertSuper { get; set; }
        public bool ObfuscateAt { get; set; }
        public bool EscapeLessGreaterInCode { get; set; }
        public bool AutoParagraphs { get; set; }
        public bool AngledDoubleQuotes { get; set; }
        public bool BackquoteToCode { get; set; }
        /// <summary>
        /// In the tests a value of 2 turns each tab into two &amp;nbsp;, and with 0 a tab is kept
        /// as it is.
        /// </summary>
        public int SpacesPerTab { get; set; }
        /// <summary>
        /// Written before the references list: as an h2 in Bracketed style and as a p in Sup style.
        /// </summary>
        public string RefLabel { get; set; }
        public string TocLabel { get; set; }
        public ReferenceStyle ReferenceStyle { get; set; }
        public ListStyleType UnorderedListStyleType { get; set; }
        public ListStyleType OrderedListStyleType { get; set; }
        public SyntaxHighlighterOptions SyntaxHighlighterOptions { get; set; }
        public DiactricsOptions DiactricsOptions { get; set; }
    }
}
