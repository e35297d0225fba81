/*
 * Builds window layout values from a header size; the two subclasses fix the inputs for standard
 * and netbook windows.
 */
namespace Beet {
    public class Layout {
        public string HeaderLogoVisibility { get; private set; }
        public string HeaderSize { get; private set; }
        public string PanelBackgroundViewbox { get; private set; }
        public int WindowHeight { get; private set; }
        public int GridHeight { get; private set; }
        public string BrowserMargin { get; private set; }

        /// <summary>
        /// Every derived value shifts with headerSize: with 45 the grid is 410, the margin
        /// "0,420,0,0" and the viewbox "0,0,1,1"; with 0 they are 365, "0,375,0,0" and "0,45,1,1".
        /// </summary>
        public Layout(bool showHeaderLogo, int headerSize, int windowHeight) {
            this.HeaderLogoVisibility = (showHeaderLogo ? "Visible" : "Collapsed");
            this.HeaderSize = headerSize + "px";
            this.GridHeight = 365 + headerSize;
            this.BrowserMargin = "0," + (375 + headerSize) + ",0,0";
            this.PanelBackgroundViewbox = "0," + (45 - headerSize) + ",1,1";
            this.WindowHeight = windowHeight;
        }
    }

    public class StandardLayout : Layout {
        public StandardLayout () : base(true, 45, 640) 
        {}
    }

    public class NetbookLayout : Layout {
        public NetbookLayout () : base(false, 0, 555) 
        {}
    }
}
