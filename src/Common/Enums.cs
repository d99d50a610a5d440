namespace BraroRen.TypograFix.Common
{
    public enum ConversionStatus
    {
        Success,
        HTMLInvalid,
        Failed
    }

    public enum ReferenceStyle
    {
        None,
        Sup,
        // [<a href="#Reference1" ...>1</a>]
        Bracketed
    }

    // Default leaves the list's style alone; the others are CSS list-style-type keywords
    public enum ListStyleType
    {
        Default,
        Disc,
        Circle,
        Square,
        Decimal,
        LowerRoman,
        UpperRoman,
        LowerAlpha,
        UpperAlpha
    }

    public enum SyntaxHighlighterOptions
    {
        None,
        Codeproject
    }

    public enum DiactricsOptions
    {
        None,
        BothAlt
    }
}
