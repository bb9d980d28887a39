/*
 * Tests each Drawing export the way the main window calls it, with a fixed 12-point sans-serif
 * font and small character files written to the working folder. Binary outputs are decoded with
 * the helpers at the end of the class, and XML outputs are checked either as text or by reading
 * them back through XDocument. Jobs that end in a MessageBox run inside closingMessageBox, so the
 * test is not left waiting on an open box. Each test uses two inputs: a 15-glyph file, and an edge
 * file whose CJK glyph wraps to a new row and whose markup characters must survive in the XML.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Belvivex
{
    /// <summary>
    /// Runs each job through Drawing as the main window does, in the working folder, where the
    /// exports write their fixed file names; the tests of one class never run in parallel.
    /// </summary>
    public class DrawingTests
    {
        // 13 Latin glyphs, then two CJK glyphs.
        private const string characters = "ABCDEFGHIJKLM中文";
        // Nine narrow glyphs, the last two XML markup, leave 20 pixels on a 200-pixel row: too
        // little for the CJK glyph after them.
        private const string edge = "ABCDEFG&<中\"";
        /// <summary>
        /// xUnit builds a new instance for each test, so the constructor rewrites the fixture files
        /// before every test.
        /// </summary>
        private Drawing drawing = new Drawing();

        public DrawingTests()
        {
            // The tests need this TrueType font at this path; if it is absent, File.Copy throws
            // and every test fails in the constructor.
            string dejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
            drawing.fontFile = dejaVu;
            // The overwrite flag lets the copy succeed again when the constructor runs before the
            // next test.
            File.Copy(dejaVu, "fz.ttf", true);
            // WriteAllText writes UTF-8 without a byte order mark, so each CJK glyph is three
            // bytes in the file.
            File.WriteAllText("chars.txt", characters);
            File.WriteAllText("edge.txt", edge);
            drawing.font = new Font(FontFamily.GenericSansSerif, 12);
        }

        [Fact]
        public void SnowGlobeWritesSwappedCodesAndFlippedRectangles()
        {
            drawing.snowGlobe("chars.txt", "snow", 200, 100);
            byte[] data = File.ReadAllBytes("font.fnt");
            // The second int, 15, matches the 13 Latin and 2 CJK glyphs in characters.
            Assert.Equal(1718578804, BitConverter.ToInt32(data, 0));
            Assert.Equal(15, BitConverter.ToInt32(data, 4));
            // Codes start at offset 8, four bytes per glyph, with the UTF-16 code written high
            // byte first and twice; entry 13 is 中, U+4E2D.
            Assert.Equal(new byte[] { 0, 0x41, 0, 0x41 }, data.Skip(8).Take(4));
            Assert.Equal(new byte[] { 0x4E, 0x2D, 0x4E, 0x2D }, data.Skip(8 + 13 * 4).Take(4));
            // B: x 20, one Latin advance of 20, one row of 26 on a 200 by 100 atlas.
            Assert.Equal(new float[] { 0.1f, 0.74f, 0.2f, 1f }, glyphRectangle(data, 1));
            // 72 is 12 + 15 * 4, where the rectangle table begins; +20 moves to glyph 1, B, and
            // +16 to its fifth field.
            Assert.Equal(15558, BitConverter.ToInt32(data, 72 + 20 + 16));
            // K would start at the right edge: it opens the second row.
            Assert.Equal(new float[] { 0f, 0.48f, 0.1f, 0.74f }, glyphRectangle(data, 10));
            Assert.Equal(new float[] { 0.3f, 0.48f, 0.42f, 0.74f }, glyphRectangle(data, 13));
            Assert.All(Enumerable.Range(0, 15), index => Assert.InRange(glyphRectangle(data, index)[2], 0f, 1f));
            drawing.snowGlobe("edge.txt", "snow", 200, 100);
            // In the edge file, index 9 is 中, which wraps to the second row with a width of 0.12,
            // or 24 of 200 pixels.
            Assert.Equal(new float[] { 0f, 0.48f, 0.12f, 0.74f }, glyphRectangle(File.ReadAllBytes("font.fnt"), 9));
        }

        [Fact]
        public void LuaFontTakesCodesFromAnsiFile()
        {
            File.WriteAllText("lua.txt", characters);
            // Fifteen two-byte codes written high byte first: a zero and the letter for each Latin
            // glyph, then two more pairs at bytes 26 to 29.
            byte[] codes = new byte[30];
            for (int index = 0; index < 13; index++)
                codes[index * 2 + 1] = (byte)characters[index];
            new byte[] { 0xD6, 0xD0, 0xCE, 0xC4 }.CopyTo(codes, 26);
            File.WriteAllBytes("lua.txt_ANSI", codes);
            closingMessageBox(() => drawing.luaFont("lua.txt", "lua", 200, 100));
            string[] lines = File.ReadAllLines("lua.lua");
            Assert.Equal("fontname = \"lua\"", lines[0]);
            Assert.Equal("chars = {65,0,0,26,26,", lines[1]);
            Assert.Equal("66,20,0,26,26,", lines[2]);
            // After J the next Latin advance would cross 200: K starts a row 28 down.
            Assert.Equal("75,0,28,26,26,", lines[11]);
            // 54992 is 0xD6 * 256 + 0xD0, the first pair read high byte first; 52932 is 0xCE * 256
            // + 0xC4.
            Assert.Equal("54992,60,28,26,26,", lines[14]);
            Assert.Equal("52932,88,28,26,26,", lines[15]);
            Assert.Equal("}", lines[16]);
            Assert.True(File.Exists("lua.txt_back"));
        }

        [Fact]
        public void LuaFontEndsTableWhereAnsiFileEnds()
        {
            File.WriteAllText("short.txt", characters);
            // Only one whole two-byte code is present; the trailing odd byte adds no entry, so the
            // table holds A alone.
            File.WriteAllBytes("short.txt_ANSI", new byte[] { 0, 0x41, 0 });
            closingMessageBox(() => drawing.luaFont("short.txt", "short", 200, 100));
            Assert.Equal(new[] { "fontname = \"short\"", "chars = {65,0,0,26,26,", "}" }, File.ReadAllLines("short.lua"));
        }

        [Fact]
        public void SnowGlobeAndLuaFontRunAgainOnTheSameFiles()
        {
            // Thirty zero bytes give luaFont an ANSI file for chars.txt; running both jobs twice
            // checks that the first run's output files do not stop a second run.
            File.WriteAllBytes("chars.txt_ANSI", new byte[30]);
            for (int run = 0; run < 2; run++)
            {
                drawing.snowGlobe("chars.txt", "again", 200, 100);
                closingMessageBox(() => drawing.luaFont("chars.txt", "again", 200, 100));
            }
            // The 17 lines are the name line, the opening line with the first entry, 14 more
            // entries and the closing brace.
            Assert.Equal(17, File.ReadAllLines("again.lua").Length);
        }

        [Fact]
        public void PopCapWritesInsetRectangles()
        {
            closingMessageBox(() => drawing.drawPopCap("chars.txt", "popcap", 200, 100));
            string xml = File.ReadAllText("popcap.xml");
            Assert.Contains("Width = \"200\" Height = \"100\" maxW = \"24\" maxH = \"24\"", xml);
            // Rect X values in a row step by 20 from 3, so B is at 23; the second row is at Y 25.
            Assert.Contains("<Symbol Char = \"B\">\n<Rect X = \"23\" Y = \"0\" W = \"19\" H = \"24\"/>\n <RectE X = \"-1\" Y = \"0\" W = \"19\" H = \"24\" />", xml);
            Assert.Contains("<Symbol Char = \"K\">\n<Rect X = \"3\" Y = \"25\" W = \"19\" H = \"24\"/>", xml);
            // 中 follows K, L and M on the second row: 3 + 3 * 20 = 63.
            Assert.Contains("<Symbol Char = \"中\">\n<Rect X = \"63\" Y = \"25\" W = \"23\" H = \"24\"/>", xml);
            closingMessageBox(() => drawing.drawPopCap("edge.txt", "popedge", 200, 100));
            // XDocument.Load would throw on unescaped markup, so getting back exactly the edge
            // text shows that &, < and " are escaped in the Char attributes.
            Assert.Equal(edge, xmlText("popedge.xml", "Symbol", "Char"));
            Assert.Contains("<Rect X = \"3\" Y = \"25\" W = \"23\"", File.ReadAllText("popedge.xml"));
        }

        [Fact]
        public void MapWritesPopCapLayout()
        {
            closingMessageBox(() => drawing.drawMap("chars.txt", "map", 200, 100));
            string xml = File.ReadAllText("map.xml");
            Assert.Contains("<Symbol Char = \"K\">\n<Rect X = \"3\" Y = \"25\" W = \"19\" H = \"24\"/>", xml);
            closingMessageBox(() => drawing.drawMap("edge.txt", "mapedge", 200, 100));
            Assert.Equal(edge, xmlText("mapedge.xml", "Symbol", "Char"));
            Assert.Contains("<Rect X = \"3\" Y = \"25\" W = \"23\"", File.ReadAllText("mapedge.xml"));
        }

        [Fact]
        public void NightFallWritesEightIntsPerGlyph()
        {
            drawing.drawNightFall("chars.txt", "night", 200, 100);
            byte[] data = File.ReadAllBytes("newFont.klfnt");
            // A 44-byte header, then eight four-byte ints per glyph: 44 + 15 * 32 = 524 bytes.
            Assert.Equal(44 + 15 * 32, data.Length);
            Assert.Equal(1802, BitConverter.ToInt32(data, 0));
            // The ints are code, x, y, width and height, then a value shared by all glyphs and two
            // zeros; index 10 is K at the start of the second row.
            Assert.Equal(new[] { 66, 23, 1, 19, 21, 1100349440, 0, 0 }, glyphInts(data, 1));
            Assert.Equal(new[] { 75, 3, 25, 19, 21, 1100349440, 0, 0 }, glyphInts(data, 10));
            Assert.Equal(new[] { 20013, 63, 25, 23, 21, 1100349440, 0, 0 }, glyphInts(data, 13));
            drawing.drawNightFall("edge.txt", "night", 200, 100);
            Assert.Equal(new[] { 20013, 3, 25, 23, 21, 1100349440, 0, 0 }, glyphInts(File.ReadAllBytes("newFont.klfnt"), 9));
        }

        [Fact]
        public void EmilyWritesCharsAndSavesColouredAtlas()
        {
            drawing.drawEmily("chars.txt", 200, 100, "#FF0000", "emily.xml");
            string xml = File.ReadAllText("emily.xml");
            Assert.Contains("<Layer file=\"emily.png\" padding = \"1\" color = \"#FF0000\" />", xml);
            Assert.Contains("<Char c= \"B\" ix = \"0\" iy = \"0\" bx = \"0\" by = \"0\" sw = \"14\" sh = \"22\" width=\"14\" sx = \"25\" sy = \"0\" />", xml);
            // Cells are 24 apart: H at 168 is the last whose 14-pixel glyph fits in 200.
            Assert.Contains("<Char c= \"I\" ix = \"0\" iy = \"0\" bx = \"0\" by = \"0\" sw = \"14\" sh = \"22\" width=\"14\" sx = \"1\" sy = \"33\" />", xml);
            Assert.Contains("<Char c= \"中\" ix = \"0\" iy = \"0\" bx = \"0\" by = \"0\" sw = \"22\" sh = \"22\" width=\"22\" sx = \"121\" sy = \"33\" />", xml);
            using (Bitmap atlas = new Bitmap("emily.png"))
            {
                Assert.Equal(new Size(200, 100), atlas.Size);
                // At least one pure red pixel shows that the colour argument reached the saved
                // atlas.
                Assert.Contains(Enumerable.Range(0, 200 * 100).Select(index => atlas.GetPixel(index % 200, index / 200)), pixel => pixel.ToArgb() == Color.Red.ToArgb());
            }
            // At 230 the CJK glyph follows at 216; an upper-case extension still gives the atlas a
            // .png name of its own.
            drawing.drawEmily("edge.txt", 230, 100, "#FF0000", "emilyedge.XML");
            Assert.Equal(edge, xmlText("emilyedge.XML", "Char", "c"));
            Assert.Contains("sw = \"22\" sh = \"22\" width=\"22\" sx = \"1\" sy = \"33\" />", File.ReadAllText("emilyedge.XML"));
            Assert.True(File.Exists("emilyedge.png"));
        }

        [Fact]
        public void ShadowWritesCellsOfSizePlusTen()
        {
            drawing.drawShadow("chars.txt", 200, 100, "shadow.xml");
            string xml = File.ReadAllText("shadow.xml");
            Assert.StartsWith("<?xml version = \"1.0\"?>", xml);
            // r is x, y, width, height; cells are 34 apart, so F at 170 ends the first row and G
            // opens the second at y 34, leaving M and 中 on a third row at y 68.
            Assert.Contains("<c c= \"B\" r=\"34,0,24,20\" />", xml);
            Assert.Contains("<c c= \"G\" r=\"0,34,24,20\" />", xml);
            Assert.Contains("<c c= \"中\" r=\"34,68,24,24\" />", xml);
            drawing.drawShadow("edge.txt", 200, 100, "shadowedge.xml");
            Assert.Equal(edge, xmlText("shadowedge.xml", "c", "c"));
        }

        [Fact]
        public void KanjiStartsSecondPlaneWhenRowsRunOut()
        {
            // A height of 60 holds two 33-pixel rows; 文 does not fit, so it goes to plane 1 at
            // 0,0.
            drawing.drawKanji("chars.txt", 200, 60, "kanji.xml");
            byte[] bytes = File.ReadAllBytes("kanji.xml");
            // The output starts with a UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            string xml = Encoding.UTF8.GetString(bytes);
            Assert.Contains(string.Format("<KanjiFont name=\"{0}\" style=\"Regular\" size=\"24\"", drawing.font.Name), xml);
            Assert.Contains("<ImagePlanes count=\"2\">", xml);
            Assert.Contains("<Plane id=\"1\" path=\"kanji1.png\" />", xml);
            Assert.Contains("<Char code=\"B\" graphic_id=\"0\" sx1=\"26\" sy1 = \"0\" sx2=\"40\" sy2=\"32\" advance = \"14\"", xml);
            Assert.Contains("<Char code=\"中\" graphic_id=\"0\" sx1=\"156\" sy1 = \"33\" sx2=\"179\" sy2=\"65\" advance = \"23\"", xml);
            Assert.Contains("<Char code=\"文\" graphic_id=\"1\" sx1=\"0\" sy1 = \"0\" sx2=\"23\" sy2=\"32\" advance = \"23\"", xml);
            Assert.True(File.Exists("kanji0.png"));
            Assert.True(File.Exists("kanji1.png"));
            drawing.drawKanji("edge.txt", 200, 60, "kanjiedge.XML");
            Assert.Equal(edge, xmlText("kanjiedge.XML", "Char", "code"));
            Assert.True(File.Exists("kanjiedge0.png"));
        }

        [Fact]
        public void KanjiBinWritesPlaneAndGlyphCounts()
        {
            drawing.drawKanjiBin("chars.txt", 200, 60, "kanjibin.txt");
            string[] lines = File.ReadAllLines("kanjibin.txt");
            // The last two numbers count the planes and the glyphs: 2 and 15.
            Assert.Equal("%ktext 1 2 15", lines[0]);
            Assert.Equal("66 26 0 40 29 14 24 0 0 0", lines[2]);
            Assert.Equal("20013 156 29 179 58 23 24 0 0 0", lines[14]);
            // The eighth field is the plane index, which is 1 for 文, the glyph on the second
            // plane.
            Assert.Equal("25991 0 0 23 29 23 24 1 0 0", lines[15]);
            Assert.True(File.Exists("kanjibin_1.png"));
        }

        [Fact]
        public void LoadImgStretchesToAtlasSize()
        {
            using (Bitmap image = new Bitmap(100, 50))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.Blue);
                image.Save("image.png");
            }
            drawing.loadImg("image.png");
            // The 100 by 50 image is stretched to 512 by 512, and the centre pixel keeps its blue.
            Assert.Equal(new Size(512, 512), drawing.bg.Size);
            Assert.Equal(Color.Blue.ToArgb(), drawing.bg.GetPixel(256, 256).ToArgb());
        }

        private static float[] glyphRectangle(byte[] data, int index)
        {
            return Enumerable.Range(0, 4).Select(part =>
            {
                // Rectangles follow 12 header bytes and count * 4 code bytes, 20 bytes per glyph;
                // reversing each 4-byte group reads floats stored high byte first, and rounding to
                // four places lets the tests compare exact values. Example: count 15, index 1,
                // part 0 gives offset 92.
                byte[] bytes = data.Skip(12 + BitConverter.ToInt32(data, 4) * 4 + index * 20 + part * 4).Take(4).Reverse().ToArray();
                return (float)Math.Round(BitConverter.ToSingle(bytes, 0), 4);
            }).ToArray();
        }

        private static string xmlText(string file, string element, string attribute)
        {
            // Concatenates the attribute in document order, so comparing the result with the input
            // checks both order and escaping.
            return string.Concat(XDocument.Load(file).Descendants(element).Select(node => node.Attribute(attribute).Value));
        }

        private static int[] glyphInts(byte[] data, int index)
        {
            // Records start after the 44-byte header, 32 bytes each; index 9, part 0 is offset
            // 332.
            return Enumerable.Range(0, 8).Select(part => BitConverter.ToInt32(data, 44 + index * 32 + part * 4)).ToArray();
        }

        /// <summary>
        /// Runs a job that ends in a MessageBox, closing the open forms from a timer that ticks
        /// inside the box's own message loop.
        /// </summary>
        private static void closingMessageBox(Action job)
        {
            // Timer here is the Windows Forms timer, whose Tick runs through the message loop that
            // MessageBox.Show pumps; it keeps ticking until disposed, so a job that shows several
            // boxes is covered too.
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    // The forms are copied to an array first, because closing a form removes it
                    // from OpenForms and would break the enumeration.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                        form.Close();
                };
                timer.Start();
                job();
            }
        }
    }
}
