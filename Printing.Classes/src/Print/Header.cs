/*
 * Holds the receipt header content that Document hands to DocDrawer.Header on the first page. The
 * constructor sets every value once; headingText defaults to an empty string and subHeadingText
 * defaults to null.
 */
using System.Drawing;

namespace Printing.Classes.Print
{
    internal class Header
    {
        public Header(string title, Image logo, string businessInformation, Heading heading, string headingText = "", string subHeadingText = null)
        {
            Title = title;
            Logo = logo;
            BusinessInformation = businessInformation;
            HeadingContent = heading;
            HeadingText = headingText;
            SubHeadingText = subHeadingText;
        }

        public string Title { get; private set; }
        public Image Logo { get; private set; }
        public string BusinessInformation { get; private set; }
        public string InfoText { get; private set; }
        public Heading HeadingContent { get; private set; }
        public string HeadingText { get; private set; }
        public string SubHeadingText { get; private set; }

        /// <summary>
        /// Two text cells for one heading row.
        /// </summary>
        public struct Heading
        {
            public string LeftCol { get; set; }
            public string RightCol { get; set; }
        }
    }
}
