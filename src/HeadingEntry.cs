using System;

namespace BraroRen.TypograFixImpl
{
    // a heading found by Generator.GenerateToc
    public class HeadingEntry
    {
        public HeadingEntry(int level, string text)
        {
            Level = level;
            Text = text;
        }

        public int Level { get; private set; }

        public string Text { get; private set; }

        // the anchor name used in the TOC
        public string TagText { get; set; }

        /// <summary>
        /// the anchor name the text suggests: its letters and digits ("Part A" gives "PartA")
        /// </summary>
        public string SuggestedTagText
        {
            get { return new string(Array.FindAll(Text.ToCharArray(), char.IsLetterOrDigit)); }
        }
    }
}
