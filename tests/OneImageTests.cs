/*
 * Checks OneImage, which packs the images of a folder into one sprite and writes a CSS rule for
 * each image, and OneImageHandler, which does the same for folders named in configuration. Each
 * test draws solid-colour images into fresh temporary folders and runs Combine. It then parses the
 * generated rules back into rectangles with Rules and samples the sprite with AssertColor,
 * confirming that each rectangle covers the pixels of its own image. The two booleans passed to
 * Combine choose whether the image file and the CSS file get written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using WebsiteHandler;
using Xunit;

namespace WebsiteHandler.Tests
{
    /// <summary>
    /// Images are made at run time in a temporary folder whose path holds a dot.
    /// </summary>
    public class OneImageTests
    {
        [Fact]
        public void Combine_PacksRowsByHeightAndWritesOneRulePerImage()
        {
            string lDir = NewFolder("images");
            // Separate calls give separate parent folders, so out holds only what Combine writes.
            string lOut = NewFolder("out");
            MakeImage(lDir, "btn.png", 16, 16, Color.Red);
            MakeImage(lDir, "logo.png", 20, 16, Color.Lime);
            MakeImage(lDir, "big.gif", 32, 32, Color.Black);
            // A file that is not an image is skipped, which is why only three rules come out.
            File.WriteAllText(Path.Combine(lDir, "notes.txt"), "not an image");

            // The parameterless Combine writes both files, as the reads below rely on.
            new OneImage(Path.Combine(lOut, "sprite.png"), Path.Combine(lOut, "sprite.css"), lDir, "/sprite.png").Combine();

            string lCss = File.ReadAllText(Path.Combine(lOut, "sprite.css"));
            Dictionary<string, Rectangle> lRules = Rules(lCss, "/sprite.png");
            Assert.StartsWith("/* OneImage Start */", lCss);
            Assert.EndsWith("/* OneImage End */", lCss);
            Assert.Equal(3, lRules.Count);
            // btn and logo share height 16 and fill the first row, 16 + 20 = 36 wide, while big,
            // 32 high, starts a second row at y 16.
            Assert.Equal(new Rectangle(0, 16, 32, 32), lRules["biggif"]);
            // Order within a row is not asserted, so whichever image sits at x 0 is taken as
            // first, and the second must start where the first ends.
            Rectangle lFirst = lRules["btnpng"].X == 0 ? lRules["btnpng"] : lRules["logopng"];
            Rectangle lSecond = lRules["btnpng"].X == 0 ? lRules["logopng"] : lRules["btnpng"];
            Assert.Equal(new Point(0, 0), lFirst.Location);
            Assert.Equal(new Point(lFirst.Width, 0), lSecond.Location);

            using (Bitmap lSprite = new Bitmap(Path.Combine(lOut, "sprite.png")))
            {
                // Width is the widest row (36) and height is the sum of row heights, 16 + 32 = 48.
                Assert.Equal(new Size(36, 48), lSprite.Size);
                AssertColor(lSprite, lRules["btnpng"], Color.Red);
                AssertColor(lSprite, lRules["logopng"], Color.Lime);
                AssertColor(lSprite, lRules["biggif"], Color.Black);
            }
        }

        [Fact]
        public void Combine_GivesTheOverImageTheHoverAndFocusRules()
        {
            string lDir = NewFolder("images");
            string lOut = NewFolder("out");
            MakeImage(lDir, "btn.png", 16, 16, Color.Red);
            // The _over suffix marks a hover image for btn.png, and it gets no plain rule of its
            // own.
            MakeImage(lDir, "btn_over.png", 16, 16, Color.Lime);

            new OneImage(Path.Combine(lOut, "sprite.png"), Path.Combine(lOut, "sprite.css"), lDir, "/sprite.png").Combine();

            Dictionary<string, Rectangle> lRules = Rules(File.ReadAllText(Path.Combine(lOut, "sprite.css")), "/sprite.png");
            // The three rules are btnpng plus btnpng:hover and btnpng:focus, and the last two
            // point at the same area.
            Assert.Equal(3, lRules.Count);
            Assert.Equal(lRules["btnpng:hover"], lRules["btnpng:focus"]);
            using (Bitmap lSprite = new Bitmap(Path.Combine(lOut, "sprite.png")))
            {
                AssertColor(lSprite, lRules["btnpng"], Color.Red);
                AssertColor(lSprite, lRules["btnpng:hover"], Color.Lime);
            }
        }

        [Fact]
        public void Combine_InMemoryWritesNoFileAndGivesTheSameResultTwice()
        {
            string lDir = NewFolder("images");
            string lOut = NewFolder("out");
            MakeImage(lDir, "btn.png", 16, 16, Color.Red);
            MakeImage(lDir, "big.png", 20, 32, Color.Blue);
            OneImage lOneImage = new OneImage(Path.Combine(lOut, "s.png"), Path.Combine(lOut, "s.css"), lDir, "/s.png");

            // Running twice on one instance checks that state is reset: the second run must not
            // add a second block or stack the rows again.
            lOneImage.Combine(false, false);
            lOneImage.Combine(false, false);

            Assert.Empty(Directory.GetFiles(lOut));
            Assert.Equal(48, lOneImage.CanvasHeight);
            // Heights 16 and 32 differ, so each image gets its own row; width is the wider one,
            // 20, and height is 16 + 32.
            Assert.Equal(new Size(20, 48), lOneImage.OutputImage.Size);
            Assert.Single(Regex.Matches(lOneImage.OutputCSS.ToString(), @"OneImage Start"));
            Assert.Equal(2, Rules(lOneImage.OutputCSS.ToString(), "/s.png").Count);

            // An empty CSS path is accepted when the CSS file is not written, and only the sprite
            // file appears.
            new OneImage(Path.Combine(lOut, "s.png"), "", lDir, "/s.png").Combine(true, false);
            Assert.Equal(new[] { Path.Combine(lOut, "s.png") }, Directory.GetFiles(lOut));
        }

        [Fact]
        public void Combine_ThrowsForAMissingSettingOrAFolderWithoutImages()
        {
            string lDir = NewFolder("images");
            string lEmpty = NewFolder("empty");
            MakeImage(lDir, "btn.png", 16, 16, Color.Red);
            File.WriteAllText(Path.Combine(lEmpty, "notes.txt"), "not an image");

            // The image and CSS paths are checked only when that file is to be written, so with
            // both flags false the empty paths in the later cases pass.
            AssertThrows("OutputImagePath is null or empty.", new OneImage("", "s.css", lDir, "/s.png"), true, false);
            AssertThrows("OutputCssPath is null or empty.", new OneImage("s.png", "", lDir, "/s.png"), false, true);
            AssertThrows("OutputImageWebPath is null or empty.", new OneImage("", "", lDir, ""), false, false);
            AssertThrows("ImageDirectory is null or empty.", new OneImage("", "", "", "/s.png"), false, false);
            // A folder holding only a non-image file counts as having no images.
            AssertThrows("No image files found in image directory.", new OneImage("", "", lEmpty, "/s.png"), false, false);
        }

        [Fact]
        public void Combine_MergesItsBlockIntoAHandWrittenStylesheet()
        {
            string lDir = NewFolder("images");
            string lOut = NewFolder("out");
            string lCssPath = Path.Combine(lOut, "site.css");
            MakeImage(lDir, "btn.png", 16, 16, Color.Red);
            File.WriteAllText(lCssPath, "body { color: black; }");
            OneImage lOneImage = new OneImage(Path.Combine(lOut, "s.png"), lCssPath, lDir, "/s.png");

            lOneImage.Combine();
            string lCss = File.ReadAllText(lCssPath);
            // The existing text is kept ahead of the block, joined by CRLF, and OutputCSS holds
            // the whole file rather than just the block.
            Assert.StartsWith("body { color: black; }\r\n/* OneImage Start */", lCss);
            Assert.Equal(lCss, lOneImage.OutputCSS.ToString());

            // Text added after the block, plus a new image, check that a rerun replaces just the
            // old block in place.
            File.AppendAllText(lCssPath, "\r\np { margin: 0; }");
            MakeImage(lDir, "logo.png", 20, 16, Color.Lime);
            lOneImage.Combine();
            lCss = File.ReadAllText(lCssPath);
            Assert.StartsWith("body { color: black; }\r\n/* OneImage Start */", lCss);
            Assert.EndsWith("/* OneImage End */\r\np { margin: 0; }", lCss);
            Assert.Single(Regex.Matches(lCss, @"OneImage Start"));
            Assert.Equal(2, Rules(lCss, "/s.png").Count);
            Assert.Equal(lCss, lOneImage.OutputCSS.ToString());
        }

        /// <summary>
        /// The test project's App.config holds the oneimage section, with paths relative to the
        /// working folder, no autorefresh attribute and a comment among its nodes.
        /// </summary>
        [Fact]
        public void Init_BuildsASpriteForEachConfiguredFolderThatExists()
        {
            string lSite = NewFolder("site");
            string lOld = Environment.CurrentDirectory;
            MakeImage(Path.Combine(lSite, "images"), "btn.png", 16, 16, Color.Red);

            // Init resolves the configured relative paths against the working folder, so the
            // folder is switched to the site and restored in finally even if Init throws.
            Environment.CurrentDirectory = lSite;
            try
            {
                new OneImageHandler().Init(new HttpApplication());
            }
            finally
            {
                Environment.CurrentDirectory = lOld;
            }

            Assert.True(File.Exists(Path.Combine(lSite, "sprite.png")));
            Assert.Equal(new[] { "btnpng" }, Rules(File.ReadAllText(Path.Combine(lSite, "sprite.css")), "/sprite.png").Keys);
            // A configured folder that does not exist produces no stylesheet and no error.
            Assert.False(File.Exists(Path.Combine(lSite, "missing.css")));
        }

        private static string NewFolder(string _Name)
        {
            // Each call nests the folder in a new oneimage.<guid> parent, giving every test unique
            // paths that contain a dot.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oneimage." + Guid.NewGuid().ToString("N"), _Name)).FullName;
        }

        private static void MakeImage(string _Dir, string _Name, int _Width, int _Height, Color _Color)
        {
            // The folder is created first because the Init test passes one that does not exist
            // yet.
            Directory.CreateDirectory(_Dir);
            using (Bitmap lBitmap = new Bitmap(_Width, _Height))
            {
                using (Graphics lG = Graphics.FromImage(lBitmap))
                {
                    // A solid fill lets any pixel stand for the whole image.
                    lG.Clear(_Color);
                }

                // The format follows the extension so .gif files are real GIFs.
                lBitmap.Save(Path.Combine(_Dir, _Name), _Name.EndsWith(".gif") ? ImageFormat.Gif : ImageFormat.Png);
            }
        }

        /// <summary>
        /// Maps each rule's id and state to the area of the sprite it shows.
        /// </summary>
        private static Dictionary<string, Rectangle> Rules(string _Css, string _WebPath)
        {
            Dictionary<string, Rectangle> lRules = new Dictionary<string, Rectangle>();
            // Matches the exact text Combine writes for each rule; group 1 is everything between #
            // and {, so states such as :hover stay in the key.
            foreach (Match lMatch in Regex.Matches(_Css, @"#([^{]+)\{ height: (\d+)px; width: (\d+)px; background-image: url\(" + Regex.Escape(_WebPath) + @"\); background-position: (0|-\d+)px (0|-\d+)px; \}"))
            {
                // Background offsets are negated to give the area's position, so 0px -16px becomes
                // (0, 16). Add throws on a repeated key, so a duplicate rule fails the test.
                lRules.Add(lMatch.Groups[1].Value, new Rectangle(-int.Parse(lMatch.Groups[4].Value), -int.Parse(lMatch.Groups[5].Value), int.Parse(lMatch.Groups[3].Value), int.Parse(lMatch.Groups[2].Value)));
            }

            return lRules;
        }

        private static void AssertColor(Bitmap _Sprite, Rectangle _Area, Color _Color)
        {
            // Right and Bottom are exclusive, hence the -1; checking both corners catches an area
            // that is shifted or wrongly sized.
            Assert.Equal(_Color.ToArgb(), _Sprite.GetPixel(_Area.Left, _Area.Top).ToArgb());
            Assert.Equal(_Color.ToArgb(), _Sprite.GetPixel(_Area.Right - 1, _Area.Bottom - 1).ToArgb());
        }

        private static void AssertThrows(string _Message, OneImage _OneImage, bool _CreateImageFile, bool _CreateCssFile)
        {
            // Assert.Throws requires exactly Exception rather than a subclass, and the message
            // must match word for word.
            Assert.Equal(_Message, Assert.Throws<Exception>(() => _OneImage.Combine(_CreateImageFile, _CreateCssFile)).Message);
        }
    }
}
