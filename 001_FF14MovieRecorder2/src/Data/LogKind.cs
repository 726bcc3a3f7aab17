/*
 * Holds one log category: a numeric ID, a display name and its Color, all settable after
 * construction.
 */
using System.Drawing;

namespace FF14MovieRecorder2.Data
{
    public class LogKind
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Color Color { get; set; }

        public LogKind(int id , string name, Color color)
        {
            this.ID = id;
            this.Name = name;
            this.Color = color;
        }
    }
}
