/*
 * Builds a Windows Forms window with a flow panel of labelled inputs and buttons docked above a
 * zoomed picture box. Every button is made by addButton, so each click first pushes the glyph size
 * and font-file text into the one shared Drawing instance, then runs its job, then shows
 * drawing.bg. The export handlers read the characters path, name, colour and atlas size only when
 * clicked, so field edits apply from the next click. Besides the export buttons, the Font button
 * and Load image change the shared Drawing directly.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace Belvivex
{
    /// <summary>
    /// The main window: the fields that feed Drawing's exports, a button per job and the atlas.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Shared by every handler; its font, size and fontFile persist between clicks, so a font
        /// picked in the dialog stays in use for all later exports.
        /// </summary>
        private Drawing drawing = new Drawing();
        private FlowLayoutPanel panel = new FlowLayoutPanel();
        private PictureBox pictureBox = new PictureBox();
        private TextBox pathBox = new TextBox();
        private TextBox nameBox = new TextBox();
        private TextBox fontFileBox = new TextBox();
        private TextBox colorBox = new TextBox();
        private NumericUpDown widthBox = new NumericUpDown();
        private NumericUpDown heightBox = new NumericUpDown();
        private NumericUpDown sizeBox = new NumericUpDown();

        public MainForm()
        {
            Text = "Belvivex";
            ClientSize = new Size(900, 700);
            // Seeding drawing.font with the form's font gives the Font dialog a starting selection
            // on its first use.
            drawing.font = Font;
            pathBox.Width = 300;
            nameBox.Width = 150;
            fontFileBox.Width = 200;
            // Only the initial value comes from Drawing; from then on addButton copies this text
            // back into drawing.fontFile on every click.
            fontFileBox.Text = drawing.fontFile;
            colorBox.Text = "#FFFFFF";
            // Maximum is raised before Value is set, since a NumericUpDown throws
            // ArgumentOutOfRangeException for a Value above its Maximum, which defaults to 100.
            widthBox.Maximum = 8192;
            widthBox.Value = 512;
            heightBox.Maximum = 8192;
            heightBox.Value = 512;
            sizeBox.Minimum = 1;
            // drawing.size must fall within 1 to 100, the default Maximum, or this assignment
            // throws.
            sizeBox.Value = drawing.size;
            pictureBox.Dock = DockStyle.Fill;
            pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox.BackColor = Color.DarkGray;
            panel.Dock = DockStyle.Top;
            panel.AutoSize = true;
            // The picture box is added before the panel so the Top-docked panel is laid out first
            // and the Fill picture box takes only the space left below it.
            Controls.Add(pictureBox);
            Controls.Add(panel);

            addField("Characters file", pathBox);
            addBrowseButton(pathBox);
            addField("Name / output", nameBox);
            addField("Width", widthBox);
            addField("Height", heightBox);
            addField("Size", sizeBox);
            addField("Colour", colorBox);
            addField("Font file", fontFileBox);
            addBrowseButton(fontFileBox);
            addButton("Font", delegate
            {
                FontDialog dialog = new FontDialog();
                dialog.Font = drawing.font;
                if (dialog.ShowDialog() == DialogResult.OK)
                    drawing.font = dialog.Font;
            });
            // Breaks the flow after the Font button, the last control added, so the job buttons
            // start on a new row.
            panel.SetFlowBreak(panel.Controls[panel.Controls.Count - 1], true);

            addButton("snowGlobe", delegate { drawing.snowGlobe(pathBox.Text, nameBox.Text, atlasWidth(), atlasHeight()); });
            addButton("luaFont", delegate { drawing.luaFont(pathBox.Text, nameBox.Text, atlasWidth(), atlasHeight()); });
            addButton("drawPopCap", delegate { drawing.drawPopCap(pathBox.Text, nameBox.Text, atlasWidth(), atlasHeight()); });
            addButton("drawMap", delegate { drawing.drawMap(pathBox.Text, nameBox.Text, atlasWidth(), atlasHeight()); });
            addButton("drawNightFall", delegate { drawing.drawNightFall(pathBox.Text, nameBox.Text, atlasWidth(), atlasHeight()); });
            // drawEmily also gets the colour text, and its name argument comes last, unlike the
            // four jobs above.
            addButton("drawEmily", delegate { drawing.drawEmily(pathBox.Text, atlasWidth(), atlasHeight(), colorBox.Text, nameBox.Text); });
            addButton("drawShadow", delegate { drawing.drawShadow(pathBox.Text, atlasWidth(), atlasHeight(), nameBox.Text); });
            addButton("drawKanji", delegate { drawing.drawKanji(pathBox.Text, atlasWidth(), atlasHeight(), nameBox.Text); });
            addButton("drawKanjiBin", delegate { drawing.drawKanjiBin(pathBox.Text, atlasWidth(), atlasHeight(), nameBox.Text); });
            addButton("Load image", delegate
            {
                OpenFileDialog dialog = new OpenFileDialog();
                if (dialog.ShowDialog() == DialogResult.OK)
                    drawing.loadImg(dialog.FileName);
            });
            addButton("Save image", delegate
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Filter = "PNG|*.png";
                // Checking bg first means no save dialog appears before any atlas exists.
                if (drawing.bg != null && dialog.ShowDialog() == DialogResult.OK)
                    drawing.bg.Save(dialog.FileName, ImageFormat.Png);
            });
        }

        private int atlasWidth()
        {
            // The casts truncate the decimal Value; with the default of zero decimal places it is
            // already whole, in the range 0 to 8192.
            return (int)widthBox.Value;
        }

        private int atlasHeight()
        {
            return (int)heightBox.Value;
        }

        /// <summary>
        /// Each label goes into the flow just before its control, so the pair stays side by side
        /// unless the row wraps between them.
        /// </summary>
        private void addField(string text, Control field)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            panel.Controls.Add(label);
            panel.Controls.Add(field);
        }

        private void addBrowseButton(TextBox field)
        {
            // The handler captures the given text box, so each browse button fills only its own
            // field.
            addButton("...", delegate
            {
                OpenFileDialog dialog = new OpenFileDialog();
                if (dialog.ShowDialog() == DialogResult.OK)
                    field.Text = dialog.FileName;
            });
        }

        /// <summary>
        /// Every button takes the glyph size and the font file from their fields before its job
        /// and shows the atlas after it.
        /// </summary>
        private void addButton(string text, Action job)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            // If the job throws, the picture box keeps its previous image and the exception leaves
            // the click handler.
            button.Click += delegate
            {
                drawing.size = (int)sizeBox.Value;
                drawing.fontFile = fontFileBox.Text;
                job();
                pictureBox.Image = drawing.bg;
            };
            panel.Controls.Add(button);
        }
    }
}
