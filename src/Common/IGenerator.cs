namespace BraroRen.TypograFix.Common
{
    // turns plain text and HTML into typographic HTML
    public interface IGenerator
    {
        string Generate(string text, ConversionOptions options, int timeoutMsec,
            bool createReferences, out ConversionStatus status, out string conversionMessage);
    }
}
