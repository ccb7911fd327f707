/*
 * Enums for panel corner placement and panel icon, plus NamedOption, which pairs an integer option
 * with a display name.
 */
using System.Windows.Forms;

namespace StreamSentinel
{
    enum ShowStyle { TopLeft, TopRight, BottomLeft, BottomRight };
    enum InfoPanelIcon { None, Inbound, Outbound, Info };

    class NamedOption
    {
        private int option;
        private string name;
        
        public int Option { 
            get { return option; }
        }

        public NamedOption(int option, string name) { this.option = option; this.name = name; }

        /// <summary>
        /// Returns the name, not the number, so any control that shows items through ToString
        /// displays the name.
        /// </summary>
        override public string ToString()
        {
            return name;
        }
    }
}
