/*
 * Pairs a display name with the Panel shown for it.
 */
using System.Windows.Forms;

namespace FF14MovieRecorder2.Forms
{
    public class PanelMenuData
    {
        public string Name { get; set; }
        public Panel ViewPanel { get; set; }
    }
}
