/*
 * Turns a TabControl into a custom-drawn horizontal menu strip. The constructor takes the first
 * Panel on each TabPage, stores it in that page's Tag, moves it onto the TabControl's parent as a
 * hidden control, and hides the TabControl. The menu panel then paints one item per tab page from
 * left to right, each MenuWidth wide, coloured by selected or hovered state. The mouse handlers
 * find the item under the cursor with the same geometry as painting and repaint when it changes. A
 * click shows only the chosen page's panel. SelectedIndex drives the highlight and SelectMenu
 * drives which panel is visible, so the two must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FF14MovieRecorder2.Forms
{
    public class PanelMenu
    {
        private Panel panel;
        private TabControl tabCtrl;
        /// <summary>
        /// -1 means the cursor is over no item. Keeping the last value lets MenuCheckHoverItem
        /// repaint only when the hovered item actually changes.
        /// </summary>
        private int hoveredIndex = -1;
        /// <summary>
        /// Left and Top place the first item, Right is the gap between items, and Bottom is taken
        /// off the item height. For example, a panel 30 high gives items 26 high starting at y = 4.
        /// </summary>
        private Padding menuPadding = new Padding(4,4,0,4); 

        /// <summary>
        /// Setting this directly neither repaints nor switches panels. ForceSelectMenu does both.
        /// </summary>
        public int SelectedIndex { get; set; }
        public int MenuWidth { get; set; }

        public PanelMenu(Panel menuPanel, TabControl contentsTabCtrl, int initialSelectedIndex)
        {
            // メンバ初期化
            this.panel = menuPanel;
            this.tabCtrl = contentsTabCtrl;
            this.SelectedIndex = initialSelectedIndex;
            this.MenuWidth = 50;

            // Panelリストを抽出
            List<Panel> panelList = new List<Panel>();
            foreach (TabPage page in this.tabCtrl.TabPages)
            {
                foreach (Control control in page.Controls)
                {
                    if (control is Panel panel)
                    {
                        panelList.Add(panel);
                        // The Tag is what SelectMenu later casts back to a Panel, so every page
                        // needs one. The break keeps only the first Panel on a page.
                        page.Tag = panel;
                        break;
                    }
                }
            }

            // Panel抽出元のTabCtrlを非表示にする
            this.tabCtrl.Visible = false;

            // Panelを親コントロール上に移動
            var parentCtrl = this.tabCtrl.Parent;
            // Suspending layout lets all the moved panels be added with a single layout pass at
            // ResumeLayout.
            parentCtrl.SuspendLayout();
            foreach (var panel in panelList)
            {
                // Each panel stays hidden until SelectMenu shows the selected one.
                panel.Visible = false;
                parentCtrl.Controls.Add(panel);
                
            }
            parentCtrl.ResumeLayout(true);

            
            // 描画高速化
            this.panel.GetType().InvokeMember(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.SetProperty,
                    null,
                    this.panel,
                    new object[] { true });

            // イベントハンドラとして描画メソッドを結びつける
            this.panel.Paint += this.Panel_Paint;
            this.panel.MouseEnter += this.Panel_MouseEnter;
            this.panel.MouseMove += this.Panel_MouseMove;
            this.panel.MouseLeave += this.Panel_MouseLeave;
            this.panel.MouseClick += this.Panel_MouseClick;

            // メニューパネル初期描画
            this.panel.Refresh();

            // 初期メニュー表示
            this.SelectMenu(this.SelectedIndex);
        }

        private void SelectMenu(int index)
        {
            for (int i = 0; i < this.tabCtrl.TabCount; i++)
            {
                var panel = (Panel)this.tabCtrl.TabPages[i].Tag;
                // Exactly one panel is visible when the index is in range. An index outside
                // 0..TabCount-1 hides them all.
                panel.Visible = (i == index);
            }
        }

        public void ForceSelectMenu(int index)
        {
            this.SelectedIndex = index;

            // There is no range check here. Refresh repaints the highlight for the new
            // SelectedIndex before the content panel is switched.
            this.panel.Refresh();
            this.SelectMenu(index);
        }

        /// <summary>
        /// メニュー描画
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Panel_Paint(object sender, PaintEventArgs e)
        {
            // 表示位置計算
            Rectangle rect = new Rectangle();
            // This geometry must match GetItemOnCursor, or clicks and hovers will hit a different
            // item than the one drawn.
            rect.X = this.menuPadding.Left;
            rect.Y = this.menuPadding.Top;
            rect.Width = this.MenuWidth;
            // Height uses the panel's own Height, as drawing is in its client coordinates.
            rect.Height = this.panel.Height - this.menuPadding.Bottom;

            for (int i = 0; i < this.tabCtrl.TabCount; i++)
            {
                // メニューの色を決める
                Color itemColor = Color.Black;
                Color textColor = Color.White;
                // Selection is tested before hover, so a selected item keeps its selected colour
                // while the cursor is over it.
                if (this.SelectedIndex == i)
                {
                    itemColor = Color.FromArgb(80, 81, 84);
                    textColor = Color.FromArgb(255, 255, 255);
                }
                else if (this.hoveredIndex == i)
                {
                    itemColor = Color.FromArgb(64, 65, 70);
                    textColor = Color.FromArgb(192, 192, 192);
                }
                else
                {
                    itemColor = Color.FromArgb(43, 44, 50);
                    textColor = Color.FromArgb(128, 128, 128);
                }

                // メニュー描画
                Brush fillBrush = new SolidBrush(itemColor);
                e.Graphics.FillRectangle(fillBrush, rect);
                fillBrush.Dispose();

                string tabText = this.tabCtrl.TabPages[i].Text;
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                {
                    Rectangle tempRect = new Rectangle(rect.Location, rect.Size);
                    // This insets the text 4 pixels on each side so it does not touch the item's
                    // edges.
                    tempRect.X += 4;
                    tempRect.Width -= 8;
                    Brush brush = new SolidBrush(textColor);
                    e.Graphics.DrawString(tabText, this.panel.Font, brush, tempRect, sf);
                    brush.Dispose();
                }

                // With MenuWidth 50 and a Right padding of 0, items start at x = 4, 54, 104 and so
                // on.
                rect.X += this.MenuWidth + this.menuPadding.Right;
            }
        }

        private void Panel_MouseClick(object sender, MouseEventArgs e)
        {
            var index = this.GetItemOnCursor();
            // Clicks outside every item, or on the item already selected, change nothing and cause
            // no repaint.
            if (index != -1 && index != this.SelectedIndex)
            {
                this.SelectedIndex = index;
                this.panel.Refresh();
                this.SelectMenu(index);
            }
        }

        private void Panel_MouseLeave(object sender, EventArgs e)
        {
            // On leave the cursor is off the panel, so the check returns -1 and the hover
            // highlight is cleared.
            this.MenuCheckHoverItem();
        }

        private void Panel_MouseMove(object sender, MouseEventArgs e)
        {
            this.MenuCheckHoverItem();
        }

        private void Panel_MouseEnter(object sender, EventArgs e)
        {
            this.MenuCheckHoverItem();
        }

        /// <summary>
        /// マウスの位置するメニュー項目をチェックして描画を更新する
        /// </summary>
        private void MenuCheckHoverItem()
        {
            var index = this.GetItemOnCursor();
            if (index != this.hoveredIndex)
            {
                this.hoveredIndex = index;
                this.panel.Refresh();
            }
        }

        /// <summary>
        /// カーソル位置に何かメニュー項目があるかどうかを調べてインデックスを返す。（カーソル位置にメニュー項目がなければ-1）
        /// </summary>
        private int GetItemOnCursor()
        {
            int hoveredIndex = -1;

            // The cursor is read from Cursor.Position rather than from event arguments, so the
            // same method also works for MouseEnter and MouseLeave, which carry no coordinates.
            Point mousePos = this.panel.PointToClient(Cursor.Position);
            Rectangle rect = new Rectangle();
            rect.X = this.menuPadding.Left;
            rect.Y = this.menuPadding.Top;
            rect.Width = this.MenuWidth;
            rect.Height = this.panel.Height - this.menuPadding.Bottom;

            for (int i = 0; i < this.tabCtrl.TabCount; i++)
            {
                // Rectangle.Contains excludes the right and bottom edges. With no gap between
                // items, x = 54 therefore belongs to the second item, not the first.
                if (rect.Contains(mousePos))
                {
                    hoveredIndex = i;
                    break;
                }
                rect.X += this.MenuWidth + this.menuPadding.Right;
            }
            return hoveredIndex;
        }
    }
}
