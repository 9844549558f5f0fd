// A small working replacement for the maker's control library SBControl: plain Windows Forms
// controls with only the members that SystemInfo uses.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SBControl {
    public class SBUserControl : UserControl {
    }

    public class SBTextBox : TextBox, ISupportInitialize {
        public Image ClearIcon { get; set; }
        public Image PlaceholderIcon { get; set; }
        public string PlaceholderText { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class SBButton : Button, ISupportInitialize {
        public void BeginInit() { }
        public void EndInit() { }
    }
}
