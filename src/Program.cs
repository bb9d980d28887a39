/*
 * Renders each character of a text file onto a glyph atlas bitmap and writes a matching glyph
 * table in one of several binary, Lua, XML or plain-text layouts, one method per layout. Program
 * starts a Windows Forms app, and Drawing holds the state every method shares: bg receives each
 * new atlas, and size sets the cell, advance and row metrics. The font field must be set before
 * drawEmily, drawShadow, drawKanji or drawKanjiBin run. Every method places glyphs left to right
 * and wraps when the next cell would cross bg.Width. Characters below 255 get a narrower advance
 * than the rest.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Security;
using System.Text;

namespace Belvivex
{
    /// <summary>
    /// Entry point that only hosts the main window.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded COM apartment, or dialogs and the
        /// clipboard fail.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any control is created, or the first form is drawn without visual
            // styles.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Builds font atlases from a character list file. Each public draw method replaces bg with a
    /// fresh bitmap of the requested size, so the atlas from an earlier call is lost unless it was
    /// saved.
    /// </summary>
    class Drawing
    {
        /// <summary>
        /// Current atlas. The drawing methods that never call Save leave their result here; loadImg
        /// replaces it with a 512x512 image.
        /// </summary>
        public Bitmap bg;
        /// <summary>
        /// Font used by the methods that take no font file. DrawString throws when it is null, so
        /// set it before calling those methods.
        /// </summary>
        public Font font;
        /// <summary>
        /// Base cell size in pixels. With the default 24, glyph fonts are 22 px (size - 2) and
        /// narrow advances are 20 px (size - 4) in most layouts.
        /// </summary>
        public int size = 24;
        /// <summary>
        /// Font file loaded by snowGlobe, luaFont, drawPopCap and drawMap. drawNightFall loads its
        /// own file instead.
        /// </summary>
        public string fontFile = "F:\\Downloads\\fashion.ttf";

        private int getSize()
        {
            return size;
        }

        /// <summary>
        /// AddFontFile throws when the file is missing or is not a font. Only the first family is
        /// returned, so a file holding several families exposes just one.
        /// </summary>
        public static FontFamily LoadFontFamily(string fileName, out PrivateFontCollection fontCollection)
        {
            fontCollection = new PrivateFontCollection();
            fontCollection.AddFontFile(fileName);
            return fontCollection.Families[0];
        }

        /// <summary>
        /// Scales any input to exactly 512x512, ignoring its aspect ratio.
        /// </summary>
        public void loadImg(string path)
        {
            Bitmap source = new Bitmap(path);
            bg = new Bitmap(source, 512, 512);
            // GDI+ keeps a file locked while a Bitmap loaded from it is alive. Disposing the
            // source after copying frees the file, and bg keeps its own pixels.
            source.Dispose();
        }

        /// <summary>
        /// Reads every character first, because the binary file starts with the glyph count. It
        /// then writes font.fnt in this order: a header integer, the count, each code twice, a
        /// zero, one UV rectangle plus a flags integer per glyph, and a closing zero.
        /// </summary>
        public void snowGlobe(string path, string fontName, int width, int height)
        {
            PrivateFontCollection fontCollection;
            FontFamily family = LoadFontFamily(fontFile, out fontCollection);
            bg = new Bitmap(width, height);
            // GraphicsUnit.Pixel makes size - 2 an exact pixel height, independent of screen DPI.
            Font glyphFont = new Font(family, size - 2, FontStyle.Regular, GraphicsUnit.Pixel);
            family.Dispose();
            // Characters are buffered because the count is written before any glyph is.
            ArrayList chars = new ArrayList();
            Brush pinkBrush = new SolidBrush(Color.FromArgb(255, 255, 50, 100));
            Graphics graphics = Graphics.FromImage(bg);
            // Opaque white background. luaFont, drawNightFall and the methods after it clear to
            // transparent instead.
            graphics.Clear(Color.FromArgb(255, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                // An empty or whitespace-only name falls back to "123" for the .lua file name.
                if (fontName.Trim() == "")
                    fontName = "123";
                StreamWriter luaWriter = new StreamWriter(File.Open(fontName + ".lua", FileMode.Create));
                int x = 0;
                int y = 0;
                int charWidth = size;
                // Each row is 26 px tall at the default size, 2 px more than the widest advance.
                int lineHeight = size + 2;
                // StreamReader.Read returns one UTF-16 code unit per call, so a character outside
                // the Basic Multilingual Plane becomes two separate entries.
                while (!reader.EndOfStream)
                {
                    chars.Add(Convert.ToChar(reader.Read()));
                }
                reader.Close();
                // The output name is fixed and lands in the working directory, whatever fontName
                // is.
                using (BinaryWriter writer = new BinaryWriter(File.Open("font.fnt", FileMode.Create)))
                {
                    // BinaryWriter writes integers little-endian.
                    writer.Write(1718578804);
                    // The count must match the number of code entries and the number of rectangle
                    // entries that follow.
                    writer.Write(chars.Count);
                    for (int index = 0; index < chars.Count; index++)
                    {
                        ushort code = (char)chars[index];
                        // Swaps the two bytes so the little-endian writer emits the code
                        // big-endian. 'A' is 0x0041, becomes 0x4100, and is written as the bytes
                        // 00 41.
                        code = (ushort)(code << 8 | (code & 0xFF00) >> 8);
                        writer.Write(code);
                        writer.Write(code);
                    }
                    // A zero integer separates the code table from the rectangle table.
                    writer.Write(0);
                    for (int index = 0; index < chars.Count; index++)
                    {
                        char ch = (char)chars[index];
                        charWidth = size;
                        // Codes below 255 advance 20 px at the default size, and all others
                        // advance 24 px.
                        if (ch < 255)
                            charWidth = size - 4;
                        // A wide glyph may not fit where the narrow advance before it left room.
                        if (x + charWidth > bg.Width)
                        {
                            x = 0;
                            y += lineHeight;
                        }
                        // The glyph is drawn at the cell's top-left corner. The UVs below describe
                        // the same cell.
                        graphics.DrawString(ch.ToString(), glyphFont, pinkBrush, new Point(x, y));
                        float left = x;
                        float atlasWidth = width;
                        float top = y;
                        float atlasHeight = height;
                        // UVs are normalised to the atlas size. With a 512x512 atlas and a cell at
                        // x=20, y=26, width 20: u1=0.0390625, u2=0.078125.
                        float u1 = left / atlasWidth;
                        // V is measured from the bottom edge. For the same cell, v1 = 1 - 26/512 =
                        // 0.94921875 and v2 = 1 - 52/512 = 0.8984375.
                        float v1 = 1f - top / atlasHeight;
                        float u2 = (left + charWidth) / atlasWidth;
                        float v2 = 1f - (top + lineHeight) / atlasHeight;
                        int flags = 15558;
                        // BitConverter uses the machine's byte order, so on a little-endian
                        // machine the reversal makes each float big-endian.
                        byte[] u1Bytes = BitConverter.GetBytes(u1);
                        Array.Reverse(u1Bytes);
                        byte[] v1Bytes = BitConverter.GetBytes(v1);
                        Array.Reverse(v1Bytes);
                        byte[] u2Bytes = BitConverter.GetBytes(u2);
                        Array.Reverse(u2Bytes);
                        byte[] v2Bytes = BitConverter.GetBytes(v2);
                        Array.Reverse(v2Bytes);
                        // The order is left, lower v, right, upper v. Each glyph therefore takes
                        // four floats and one int, 20 bytes.
                        writer.Write(u1Bytes);
                        writer.Write(v2Bytes);
                        writer.Write(u2Bytes);
                        writer.Write(v1Bytes);
                        writer.Write(flags);
                        // The wrap test after advancing assumes the next glyph has this glyph's
                        // width. The test before drawing catches a wider glyph that follows a
                        // narrow one.
                        x += charWidth;
                        if (x + charWidth > bg.Width)
                        {
                            x = 0;
                            y += lineHeight;
                        }
                    }
                    // A trailing zero integer closes the rectangle table.
                    writer.Write(0);
                }
                luaWriter.Close();
            }
        }

        /// <summary>
        /// Writes a Lua table of glyph rectangles keyed by codes read from a companion file, path +
        /// "_ANSI", holding two bytes per character. The atlas stays in bg and is not saved.
        /// </summary>
        public void luaFont(string path, string fontName, int width, int height)
        {
            PrivateFontCollection fontCollection;
            FontFamily family = LoadFontFamily(fontFile, out fontCollection);
            bg = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Font glyphFont = new Font(family, size - 2, FontStyle.Regular, GraphicsUnit.Pixel);
            family.Dispose();
            Brush pinkBrush = new SolidBrush(Color.FromArgb(255, 255, 50, 100));
            Graphics graphics = Graphics.FromImage(bg);
            // Alpha 0 leaves the background transparent, which is why bg was created as 32bpp
            // ARGB.
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            try
            {
                // Copy throws if the backup exists. The exception is swallowed, so the first
                // backup is kept and never overwritten.
                File.Copy(path, path + "_back");
            }
            catch
            {
            }
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                if (fontName.Trim() == "")
                    fontName = "123";
                StreamWriter luaWriter = new StreamWriter(File.Open(fontName + ".lua", FileMode.Create));
                int count = 0;
                int x = 0;
                int y = 0;
                int lineHeight = 25;
                luaWriter.WriteLine(string.Format("fontname = \"{0}\"", fontName));
                luaWriter.Write("chars = {");
                // The companion file must list the characters in the same order as the text file.
                // Its two-byte pairs are consumed in step with the characters.
                BinaryReader codeReader = new BinaryReader(File.Open(path + "_ANSI", FileMode.Open));
                bool failed = false;
                // The first exception stops the loop, for example when the companion file runs out
                // and the byte index fails. Entries written before that stay in the output.
                while (!reader.EndOfStream && !failed)
                {
                    try
                    {
                        byte[] bytes = codeReader.ReadBytes(2);
                        // The pair is read big-endian. Bytes 0x82 0xA0 give code 0x82A0, which is
                        // 33440.
                        ushort code = (ushort)(bytes[0] << 8 | bytes[1]);
                        char ch = Convert.ToChar(reader.Read());
                        int charWidth = size + 4;
                        // The row height is recomputed for every glyph as the wide advance, 28 px
                        // at the default size.
                        lineHeight = charWidth;
                        graphics.DrawString(ch.ToString(), glyphFont, pinkBrush, new Point(x + 1, y + 1));
                        // The narrow width is chosen after drawing, so it changes only the
                        // advance: 20 px for codes below 255, 28 px otherwise.
                        if (ch < 255)
                            charWidth = size - 4;
                        // Each entry holds five numbers, code, x, y, width, height, with width and
                        // height fixed at size + 2. A trailing comma is valid in a Lua table
                        // constructor, so the last entry needs no special case.
                        string entry = string.Format("{0},{1},{2},{3},{4},", code, x, y, size + 2, size + 2);
                        luaWriter.WriteLine(entry);
                        x += charWidth;
                        if (x + charWidth > bg.Width)
                        {
                            x = 0;
                            y += lineHeight;
                        }
                        count++;
                    }
                    catch
                    {
                        failed = true;
                    }
                }
                luaWriter.Write("}");
                luaWriter.Close();
                codeReader.Close();
                // Shows how many glyphs were placed and the y of the last row, which shows whether
                // the atlas height was enough.
                MessageBox.Show(count.ToString() + " " + y.ToString());
            }
        }

        /// <summary>
        /// Writes an XML glyph description with one Symbol element per character, then flips the
        /// atlas vertically. The image stays in bg, and fontName is used as given, so an empty name
        /// produces ".xml".
        /// </summary>
        public void drawPopCap(string path, string fontName, int width, int height)
        {
            PrivateFontCollection fontCollection;
            FontFamily family = LoadFontFamily(fontFile, out fontCollection);
            bg = new Bitmap(width, height);
            Font glyphFont = new Font(family, size - 2, FontStyle.Regular, GraphicsUnit.Pixel);
            family.Dispose();
            Brush pinkBrush = new SolidBrush(Color.FromArgb(255, 255, 50, 100));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(255, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                StreamWriter xmlWriter = new StreamWriter(File.Open(fontName + ".xml", FileMode.Create));
                int count = 0;
                int x = 0;
                int y = 0;
                // Rows are a fixed 25 px apart whatever size is, and every rectangle is 24 px
                // tall.
                int rowHeight = 25;
                xmlWriter.WriteLine("<?xml version = \"1.0\" encoding = \"utf-8\"?>");
                // maxW and maxH both take placeholder {3}, so both equal size.
                string header = string.Format("<Font Name = \"{0}\" Width = \"{1}\" Height = \"{2}\" maxW = \"{3}\" maxH = \"{3}\" withEffect = \"0\" Ivrit = \"0\" DTop = \"1\" DBottom = \"1\" IntervalX = \"0\" IntervalY = \"6\">", fontName, width, height, size);
                xmlWriter.WriteLine(header);
                xmlWriter.WriteLine("<FontRedaktorInfo RowHeight = \"" + rowHeight + "\" DTop = \"0\" DBottom = \"0\" IntervalX = \"0\" IntervalY = \"0\" WithEffect = \"0\" With2Rect = \"1\" Ivrit = \"0\" />\"");
                while (!reader.EndOfStream)
                {
                    char ch = Convert.ToChar(reader.Read());
                    // Only characters of 255 and above wrap before drawing. A narrow glyph always
                    // fits wherever the previous advance left it.
                    int charWidth = size;
                    // A wide glyph may not fit where the narrow advance before it left room.
                    if (ch >= 255 && x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += rowHeight;
                    }
                    graphics.DrawString(ch.ToString(), glyphFont, pinkBrush, new Point(x, y));
                    if (ch < 255)
                        charWidth = size - 4;
                    // Rect X is shifted 3 px right of the draw point, and W and H are each one
                    // less than the cell. 'A' drawn at 0,0 gives X=3, Y=0, W=19, H=24. Escape
                    // converts &, <, >, quotes and apostrophes so any character is valid inside
                    // the attribute.
                    string symbol = string.Format("<Symbol Char = \"{0}\">\n<Rect X = \"{1}\" Y = \"{2}\" W = \"{3}\" H = \"{4}\"/>\n <RectE X = \"-1\" Y = \"0\" W = \"{3}\" H = \"{4}\" />", SecurityElement.Escape(ch.ToString()), x + 3, y, charWidth - 1, rowHeight - 1);
                    xmlWriter.WriteLine(symbol);
                    xmlWriter.WriteLine("</Symbol>");
                    x += charWidth;
                    if (x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += rowHeight;
                    }
                    count++;
                }
                xmlWriter.Write("</Font>");
                xmlWriter.Close();
                // Rotating 180 degrees and flipping on X amounts to a vertical flip. The Y values
                // already written are measured from the top of the unflipped image.
                bg.RotateFlip(RotateFlipType.Rotate180FlipX);
                MessageBox.Show(count.ToString() + " " + y.ToString());
            }
        }

        /// <summary>
        /// Produces the same XML and the same flipped atlas as drawPopCap, step for step.
        /// </summary>
        public void drawMap(string path, string fontName, int width, int height)
        {
            PrivateFontCollection fontCollection;
            FontFamily family = LoadFontFamily(fontFile, out fontCollection);
            bg = new Bitmap(width, height);
            Font glyphFont = new Font(family, size - 2, FontStyle.Regular, GraphicsUnit.Pixel);
            family.Dispose();
            Brush pinkBrush = new SolidBrush(Color.FromArgb(255, 255, 50, 100));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(255, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                StreamWriter xmlWriter = new StreamWriter(File.Open(fontName + ".xml", FileMode.Create));
                int count = 0;
                int x = 0;
                int y = 0;
                int rowHeight = 25;
                xmlWriter.WriteLine("<?xml version = \"1.0\" encoding = \"utf-8\"?>");
                string header = string.Format("<Font Name = \"{0}\" Width = \"{1}\" Height = \"{2}\" maxW = \"{3}\" maxH = \"{3}\" withEffect = \"0\" Ivrit = \"0\" DTop = \"1\" DBottom = \"1\" IntervalX = \"0\" IntervalY = \"6\">", fontName, width, height, size);
                xmlWriter.WriteLine(header);
                xmlWriter.WriteLine("<FontRedaktorInfo RowHeight = \"" + rowHeight + "\" DTop = \"0\" DBottom = \"0\" IntervalX = \"0\" IntervalY = \"0\" WithEffect = \"0\" With2Rect = \"1\" Ivrit = \"0\" />\"");
                while (!reader.EndOfStream)
                {
                    char ch = Convert.ToChar(reader.Read());
                    int charWidth = size;
                    // A wide glyph may not fit where the narrow advance before it left room.
                    if (ch >= 255 && x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += rowHeight;
                    }
                    graphics.DrawString(ch.ToString(), glyphFont, pinkBrush, new Point(x, y));
                    if (ch < 255)
                        charWidth = size - 4;
                    string symbol = string.Format("<Symbol Char = \"{0}\">\n<Rect X = \"{1}\" Y = \"{2}\" W = \"{3}\" H = \"{4}\"/>\n <RectE X = \"-1\" Y = \"0\" W = \"{3}\" H = \"{4}\" />", SecurityElement.Escape(ch.ToString()), x + 3, y, charWidth - 1, rowHeight - 1);
                    xmlWriter.WriteLine(symbol);
                    xmlWriter.WriteLine("</Symbol>");
                    x += charWidth;
                    if (x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += rowHeight;
                    }
                    count++;
                }
                xmlWriter.Write("</Font>");
                xmlWriter.Close();
                bg.RotateFlip(RotateFlipType.Rotate180FlipX);
                MessageBox.Show(count.ToString() + " " + y.ToString());
            }
        }

        /// <summary>
        /// Writes newFont.klfnt as eleven fixed header integers followed by eight integers per
        /// glyph. The glyphs are white on a transparent atlas that stays in bg.
        /// </summary>
        public void drawNightFall(string path, string fontName, int width, int height)
        {
            PrivateFontCollection fontCollection;
            // The font is read from fz.ttf in the working directory, not from fontFile.
            FontFamily family = LoadFontFamily("fz.ttf", out fontCollection);
            bg = new Bitmap(width, height);
            Font glyphFont = new Font(family, size - 2, FontStyle.Regular, GraphicsUnit.Pixel);
            family.Dispose();
            // Fixed output name, created or truncated in the working directory.
            string outputFile = "newFont.klfnt";
            Brush whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            using (BinaryWriter writer = new BinaryWriter(File.Open(outputFile, FileMode.Create)))
            {
                int charWidth = size;
                // The eleven header integers are literals, independent of size and of how many
                // glyphs follow.
                writer.Write(1802);
                writer.Write(1);
                writer.Write(24);
                writer.Write(169);
                writer.Write(1);
                writer.Write(13);
                writer.Write(12);
                writer.Write(11);
                writer.Write(1096810496);
                writer.Write(1);
                writer.Write(1073741824);
                int count = 0;
                int x = 0;
                int y = 0;
                int rowHeight = charWidth;
                using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
                {
                    while (!reader.EndOfStream)
                    {
                        charWidth = size;
                        // The raw UTF-16 code unit is kept and written as a full 32-bit integer.
                        int code = reader.Read();
                        char ch = Convert.ToChar(code);
                        // A wide glyph may not fit where the narrow advance before it left room.
                        if (ch >= 255 && x + charWidth > bg.Width)
                        {
                            x = 0;
                            y += size;
                        }
                        graphics.DrawString(ch.ToString(), glyphFont, whiteBrush, new Point(x, y));
                        if (ch < 255)
                            charWidth = size - 4;
                        rowHeight = size;
                        // Each record is code, x + 3, y + 1, width - 1, height - 3, a constant,
                        // then two zeros. 'A' drawn at 0,0 at the default size gives 65, 3, 1, 19,
                        // 21.
                        writer.Write(code);
                        writer.Write(x + 3);
                        writer.Write(y + 1);
                        writer.Write(charWidth - 1);
                        // With rowHeight equal to size, the glyph height is 21 px at the default
                        // size.
                        writer.Write(rowHeight - 1 - 2);
                        writer.Write(1100349440);
                        writer.Write(0);
                        writer.Write(0);
                        x += charWidth;
                        if (x + charWidth > bg.Width)
                        {
                            x = 0;
                            y += rowHeight;
                        }
                        count++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes an XML font description to outpath and saves the atlas beside it with the same
        /// name and a .png extension. The text is drawn with the font field in the colour given.
        /// </summary>
        public void drawEmily(string path, int width, int height, string color, string outpath)
        {
            bg = new Bitmap(width, height);
            // FromHtml accepts forms such as "#FF3264" or a named colour. The alpha is then forced
            // to 255, so the text is always opaque.
            Color textColor = ColorTranslator.FromHtml(color);
            Brush textBrush = new SolidBrush(Color.FromArgb(255, textColor));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                StreamWriter xmlWriter = new StreamWriter(File.Open(outpath, FileMode.Create));
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                int x = 0;
                int y = 0;
                // 31 px at the default size. Rows are stepped lineHeight + 2 = 33 px apart.
                int lineHeight = (int)(size * 1.3);
                xmlWriter.WriteLine("<?xml version = \"1.0\" encoding = \"utf-8\"?>");
                xmlWriter.WriteLine("<root>");
                // The header's lineheight is size itself, and spacewidth and charspacing are
                // fixed.
                string header = string.Format("<Font id = \"{0}\" spacewidth = \"5\" charspacing = \"0\" lineheight = \"{1}\">", "font", size);
                xmlWriter.WriteLine(header);
                xmlWriter.WriteLine("<Vector id=\"layers\">");
                // The Layer element names only the PNG's file name, so a reader must find it next
                // to the XML file.
                string imageName = Path.ChangeExtension(outpath, ".png");
                imageName = Path.GetFileName(imageName);
                xmlWriter.WriteLine("<Layer file=\"{0}\" padding = \"1\" color = \"{1}\" />", imageName, color);
                xmlWriter.WriteLine("</Vector>");
                xmlWriter.WriteLine("<Vector id = \"chars\">");
                while (!reader.EndOfStream)
                {
                    char ch = Convert.ToChar(reader.Read());
                    // 22 px at the default size for codes of 255 and above. Codes below 255 get
                    // (int)(size * 0.6) = 14 px after drawing.
                    int charWidth = size - 2;
                    // A wide glyph may not fit where the narrow advance before it left room.
                    if (ch >= 255 && x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += lineHeight + 2;
                    }
                    graphics.DrawString(ch.ToString(), font, textBrush, new Point(x, y));
                    if (ch < 255)
                        charWidth = (int)(size * 0.6);
                    // sw and width both carry the glyph width, sx is 1 px right of the draw point,
                    // and sh is size - 2. 'A' at 0,0 gives sw=14, sx=1, sy=0, sh=22.
                    string entry = string.Format("<Char c= \"{0}\" ix = \"0\" iy = \"0\" bx = \"0\" by = \"0\" sw = \"{1}\" sh = \"{4}\" width=\"{1}\" sx = \"{2}\" sy = \"{3}\" />", SecurityElement.Escape(ch.ToString()), charWidth, x + 1, y, size - 2);
                    xmlWriter.WriteLine(entry);
                    // The pen always advances a full size, 24 px, even though narrow glyphs record
                    // only 14 px of width.
                    x += size;
                    if (x + charWidth > bg.Width)
                    {
                        x = 0;
                        y += lineHeight + 2;
                    }
                }
                xmlWriter.WriteLine("</Vector>");
                xmlWriter.WriteLine("<Vector id = \"newkerning\">");
                xmlWriter.WriteLine("</Vector>");
                xmlWriter.Write("</Font>");
                xmlWriter.WriteLine("</root>");
                xmlWriter.Close();
                bg.Save(Path.ChangeExtension(outpath, ".png"));
            }
        }

        /// <summary>
        /// Lays glyphs on a 34 px grid (size + 10) and writes their rectangles as compact XML. The
        /// texture name is fixed as font.png, and the atlas stays in bg.
        /// </summary>
        public void drawShadow(string path, int width, int height, string outpath)
        {
            bg = new Bitmap(width, height);
            int x = 0;
            int y = 0;
            Brush pinkBrush = new SolidBrush(Color.FromArgb(255, 255, 50, 100));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                // Row pitch equals the horizontal pitch, so every cell is a 34 px square at the
                // default size.
                int rowHeight = size + 10;
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                // StreamWriter's default encoding is UTF-8, so the file is written as UTF-8.
                StreamWriter xmlWriter = new StreamWriter(File.Open(outpath, FileMode.Create));
                xmlWriter.WriteLine("<?xml version = \"1.0\"?>", Encoding.Unicode);
                xmlWriter.WriteLine("<font type=\"bitmap\">", Encoding.Unicode);
                xmlWriter.WriteLine("<Texture index=\"0\" filename=\"font.png\" hasAlpha=\"true\" />", Encoding.Unicode);
                while (!reader.EndOfStream)
                {
                    char ch = Convert.ToChar(reader.Read());
                    int charHeight = size;
                    graphics.DrawString(ch.ToString(), font, pinkBrush, new Point(x, y));
                    if (ch < 255)
                        charHeight = size - 4;
                    // r is x,y,width,height, with the width always size and the height shortened
                    // to size - 4 for codes below 255. 'A' at 0,0 gives r="0,0,24,20".
                    string entry = string.Format("<c c= \"{0}\" r=\"{1},{2},{3},{4}\" />", SecurityElement.Escape(ch.ToString()), x, y, size, charHeight);
                    xmlWriter.WriteLine(entry);
                    x += size + 10;
                    // The wrap test uses the glyph height, so a row ends once x passes bg.Width
                    // minus 20 or 24 px.
                    if (x + charHeight > bg.Width)
                    {
                        x = 0;
                        y += rowHeight;
                    }
                }
                xmlWriter.WriteLine("</font>", Encoding.Unicode);
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Builds a paged font. When a new row would not fit, the current page is saved as a
        /// numbered PNG and drawing restarts on a cleared bitmap. The XML lists the pages first and
        /// then all glyph entries.
        /// </summary>
        public void drawKanji(string path, int width, int height, string outpath)
        {
            // The true argument makes the writer emit a UTF-8 byte order mark at the start of the
            // file.
            UTF8Encoding encoding = new UTF8Encoding(true);
            bg = new Bitmap(width, height);
            int x = 0;
            int y = 0;
            Brush whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                int lineHeight = size + 5;
                int plane = 0;
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                StreamWriter xmlWriter = new StreamWriter(File.Open(outpath, FileMode.Create), encoding);
                xmlWriter.WriteLine("<!--Sexy-Kanji Font AutoGenerated by Kanji Font Builder (Sample Author)-->", encoding);
                // The placeholders take font.Name, size, size - 2 for height, 1 for line_spacing,
                // and size - 2 again for ascent.
                string header = string.Format("<KanjiFont name=\"{0}\" style=\"Regular\" size=\"{1}\" kerning=\"2\" ascent=\"{4}\" descent=\"9\" height=\"{2}\" line_spacing=\"{3}\">", font.Name, size, size - 2, 1, size - 2);
                xmlWriter.WriteLine(header, encoding);
                // Entries are buffered because the ImagePlanes count must come before the table
                // and is known only after the last page.
                string table = "";
                while (!reader.EndOfStream)
                {
                    char ch = Convert.ToChar(reader.Read());
                    int charWidth = size - 1;
                    // Pages break only at the start of a row. With a 512 px tall atlas and 33 px
                    // rows, y=495 fails (495 + 24 > 512), so each page holds 15 rows.
                    if (x == 0 && y + size > bg.Height)
                    {
                        bg.Save(Path.ChangeExtension(outpath, null) + plane + ".png");
                        graphics.Clear(Color.FromArgb(0, 255, 255, 255));
                        plane++;
                        y = 0;
                    }
                    // Glyphs are drawn 2 px below the cell top, which the recorded rectangles do
                    // not include.
                    graphics.DrawString(ch.ToString(), font, whiteBrush, new Point(x, y + 2));
                    if (ch < 255)
                        charWidth = (int)(size * 0.6);
                    // sx2 is x + width, and sy2 is y + lineHeight + 3, which is 32 px below y at
                    // the default size. graphic_id is the page the glyph was drawn on.
                    string entry = string.Format("<Char code=\"{0}\" graphic_id=\"{6}\" sx1=\"{1}\" sy1 = \"{2}\" sx2=\"{3}\" sy2=\"{4}\" advance = \"{5}\" x_offset = \"0\" y_offset = \"0\" />", SecurityElement.Escape(ch.ToString()), x, y, x + charWidth, y + lineHeight + 3, charWidth, plane);
                    // The horizontal pitch is 26 px, so a 512 px wide atlas fits 19 glyphs per
                    // row, x from 0 to 468.
                    x += size + 2;
                    if (x + size > bg.Width)
                    {
                        x = 0;
                        y += 4 + lineHeight;
                    }
                    table = table + "\n" + entry;
                }
                // Saves the last page even when it is partly filled, so there is always at least
                // one PNG.
                bg.Save(Path.ChangeExtension(outpath, null) + plane + ".png");
                // The page count is plane + 1 because pages are numbered from zero.
                xmlWriter.WriteLine("<ImagePlanes count=\"{0}\">", plane + 1, encoding);
                for (int index = 0; index <= plane; index++)
                {
                    xmlWriter.WriteLine("<Plane id=\"{0}\" path=\"{1}\" />", index, Path.ChangeExtension(outpath, null) + index + ".png", encoding);
                }
                xmlWriter.WriteLine("</ImagePlanes>");
                xmlWriter.WriteLine("<FontTable>");
                xmlWriter.WriteLine(table);
                xmlWriter.WriteLine("</FontTable>");
                xmlWriter.WriteLine("</KanjiFont>");
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Writes the same paged atlas as drawKanji, but as a plain-text table headed by the page
        /// and glyph counts. Rows are 29 px apart (size + 5), and glyphs are drawn 4 px below the
        /// cell top.
        /// </summary>
        public void drawKanjiBin(string path, int width, int height, string outpath)
        {
            bg = new Bitmap(width, height);
            int count = 0;
            int x = 0;
            int y = 0;
            Brush whiteBrush = new SolidBrush(Color.FromArgb(255, 255, 255, 255));
            Graphics graphics = Graphics.FromImage(bg);
            graphics.Clear(Color.FromArgb(0, 255, 255, 255));
            using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open)))
            {
                int lineHeight = size + 5;
                int plane = 0;
                StreamWriter textWriter = new StreamWriter(File.Open(outpath, FileMode.Create));
                string table = "";
                // outpath must contain a dot, or LastIndexOf returns -1 and Substring throws.
                string extension = outpath.Substring(outpath.LastIndexOf("."));
                while (!reader.EndOfStream)
                {
                    int code = reader.Read();
                    char ch = Convert.ToChar(code);
                    int charWidth = size - 1;
                    if (x == 0 && y + size > bg.Height)
                    {
                        // Pages are named from outpath without its extension plus "_" and the page
                        // number, so font.txt yields font_0.png, font_1.png and so on.
                        bg.Save(outpath.Substring(0, outpath.LastIndexOf(extension)) + "_" + plane + ".png");
                        graphics.Clear(Color.FromArgb(0, 255, 255, 255));
                        plane++;
                        y = 0;
                    }
                    graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                    graphics.DrawString(ch.ToString(), font, whiteBrush, new Point(x, y + 4));
                    if (ch < 255)
                        charWidth = (int)(size * 0.6);
                    // Each line is code, x1, y1, x2, y2, advance, size, page, 0, 0. 'A' at 0,0
                    // gives "65 0 0 14 29 14 24 0 0 0".
                    string entry = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} 0 0", code, x, y, x + charWidth, y + lineHeight, charWidth, size, plane);
                    x += size + 2;
                    if (x + size > bg.Width)
                    {
                        x = 0;
                        y += lineHeight;
                    }
                    count++;
                    // Each entry is prefixed with CRLF, so the first entry begins on the line
                    // after the header.
                    table = table + "\r\n" + entry;
                }
                bg.Save(outpath.Substring(0, outpath.LastIndexOf(extension)) + "_" + plane + ".png");
                // The header reads "%ktext 1" followed by the page count and the glyph count.
                textWriter.Write("%ktext 1 {0} {1}", plane + 1, count);
                textWriter.Write(table);
                textWriter.Close();
            }
        }

    }
}
