/*
 * Builds a CSS sprite. Every image file in one folder is drawn onto a single PNG canvas, and a CSS
 * block gives each image an id rule with its size and background offset. Indexer loads the files
 * into rows keyed by height. CombineImages measures and draws those rows top to bottom, while
 * AddCSSMap writes one rule per image. The block, wrapped in start and end marker comments, then
 * replaces an earlier block in the stylesheet or is appended after the existing text.
 * ImageDirectory and OutputImageWebPath must be set before Combine, and each output path is needed
 * only when its file is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace WebsiteHandler
{
    public class OneImage
    {
        /// <summary>
        /// Rows of the sprite, keyed by pixel height. Images of one height share a row, and the
        /// ascending keys put shorter rows above taller ones. Null until Indexer runs.
        /// </summary>
        private SortedDictionary<int, List<CombineImage>> vImages;
        private string vOutputImagePath;
        private string vOutputCssPath;
        private string vImageDirectory;
        private int vCanvasHeight;
        private int vCanvasWidth;
        /// <summary>
        /// Holds the generated marker block. After a CSS file is written it holds the whole file
        /// text instead.
        /// </summary>
        private StringBuilder vOutputCSS;
        private Image vOutputImage;
        private string vOutputImageWebPath;

        public SortedDictionary<int, List<CombineImage>> Images
        {
            get
            {
                return vImages;
            }
        }

        public string OutputImagePath
        {
            get
            {
                return vOutputImagePath;
            }
            set
            {
                vOutputImagePath = value;
            }
        }

        public string OutputCssPath
        {
            get
            {
                return vOutputCssPath;
            }
            set
            {
                vOutputCssPath = value;
            }
        }

        public string ImageDirectory
        {
            get
            {
                return vImageDirectory;
            }
            set
            {
                vImageDirectory = value;
            }
        }

        public int CanvasHeight
        {
            get
            {
                return vCanvasHeight;
            }
        }

        public int CanvasWidth
        {
            get
            {
                return vCanvasWidth;
            }
        }

        public StringBuilder OutputCSS
        {
            get
            {
                return vOutputCSS;
            }
        }

        public Image OutputImage
        {
            get
            {
                return vOutputImage;
            }
        }

        /// <summary>
        /// Goes verbatim into each rule's url(), so it must be the address a browser uses for the
        /// output PNG, not a disk path.
        /// </summary>
        public string OutputImageWebPath
        {
            get
            {
                return vOutputImageWebPath;
            }
            set
            {
                vOutputImageWebPath = value;
            }
        }

        public OneImage()
        {
            vImages = null;
            vOutputImagePath = string.Empty;
            vOutputCssPath = string.Empty;
            vImageDirectory = string.Empty;
            vCanvasHeight = 0;
            vCanvasWidth = 0;
            vOutputCSS = new StringBuilder();
            vOutputImage = null;
            vOutputImageWebPath = string.Empty;
        }

        public OneImage(string _OutputImagePath, string _OutputCssPath, string _ImageDirectory, string _OutputImageWebPath)
        {
            vImages = null;
            vOutputImagePath = _OutputImagePath;
            vOutputCssPath = _OutputCssPath;
            vImageDirectory = _ImageDirectory;
            vCanvasHeight = 0;
            vCanvasWidth = 0;
            vOutputCSS = new StringBuilder();
            vOutputImage = null;
            vOutputImageWebPath = _OutputImageWebPath;
        }

        /// <summary>
        /// Writes both the PNG and the CSS file. The other overload can skip either file and still
        /// leaves the results in OutputImage and OutputCSS.
        /// </summary>
        public void Combine()
        {
            CombineImages(true, true);
        }

        public void Combine(bool _CreateImageFile, bool _CreateCssFile)
        {
            CombineImages(_CreateImageFile, _CreateCssFile);
        }

        /// <summary>
        /// OutputImageWebPath is checked even when neither file is written, because every CSS rule
        /// uses it.
        /// </summary>
        private void CombineImages(bool _CreateImageFile, bool _CreateCssFile)
        {
            if (_CreateImageFile && string.IsNullOrEmpty(vOutputImagePath))
            {
                throw new Exception("OutputImagePath is null or empty.");
            }

            if (_CreateCssFile && string.IsNullOrEmpty(vOutputCssPath))
            {
                throw new Exception("OutputCssPath is null or empty.");
            }

            if (string.IsNullOrEmpty(vOutputImageWebPath))
            {
                throw new Exception("OutputImageWebPath is null or empty.");
            }

            // The old sprite is deleted before Indexer scans. An output PNG kept inside the image
            // folder is therefore not read back in as one of the sources.
            if (_CreateImageFile && File.Exists(vOutputImagePath))
            {
                File.Delete(vOutputImagePath);
            }

            Indexer();
            
            Graphics lG = null;
            int lX = 0, lY = 0, lWidth = 0;
            FileStream lFileStream = null;
            StreamWriter lWriter = null;
            string lOutputCSS = string.Empty;
            
            vCanvasWidth = 0;
            vCanvasHeight = 0;

            try
            {
                // The first pass sizes the canvas. Width is the widest row's summed image widths,
                // and height is the sum of the row heights. Example: a 16-pixel row holding images
                // 16 and 24 wide, plus a 32-pixel row with one image 32 wide, gives a 40 by 48
                // canvas.
                foreach (int lHeight in vImages.Keys)
                {
                    foreach (CombineImage lImage in vImages[lHeight])
                    {
                        lWidth += lImage.IMG.Width;
                    }

                    vCanvasWidth = lWidth > vCanvasWidth ? lWidth : vCanvasWidth;
                    vCanvasHeight += lHeight;
                    lWidth = 0;
                }

                vOutputImage = new Bitmap(vCanvasWidth, vCanvasHeight);
                lG = Graphics.FromImage(vOutputImage);

                // A builder still holding text from an earlier call is replaced, so the new block
                // does not follow the old one.
                if (vOutputCSS == null || vOutputCSS.Length > 0)
                {
                    vOutputCSS = new StringBuilder();
                }

                // These markers let a later run find this block and replace it inside a stylesheet
                // that also holds other rules.
                vOutputCSS.Append("/* OneImage Start */\r\n");

                // The second pass draws each row left to right from x 0, then moves down by the
                // row height.
                foreach (int lHeight in vImages.Keys)
                {
                    foreach (CombineImage lImage in vImages[lHeight])
                    {
                        lG.DrawImage(lImage.IMG, lX, lY, lImage.IMG.Width, lImage.IMG.Height);
                        // The offsets must be stored before AddCSSMap runs, because it reads them
                        // for background-position.
                        lImage.X = lX;
                        lImage.Y = lY;
                        AddCSSMap(lImage);
                        lX += lImage.IMG.Width;
                    }

                    // Every image in a row has the key's height, so the first image's height is
                    // the row height.
                    lY += vImages[lHeight][0].IMG.Height;
                    lX = 0;
                }

                vOutputCSS.Append("/* OneImage End */");

                lG.Flush();
                if (_CreateImageFile)
                {
                    vOutputImage.Save(vOutputImagePath, ImageFormat.Png);
                }

                if (_CreateCssFile)
                {
                    if (File.Exists(vOutputCssPath))
                    {
                        // The file is read here, before the Truncate open below empties it.
                        lOutputCSS = GetFile(vOutputCssPath);
                        lFileStream = new FileStream(vOutputCssPath, FileMode.Truncate, FileAccess.ReadWrite, FileShare.ReadWrite);

                        // Without markers, the block is appended after a line break. With markers,
                        // each start-to-end span (matched lazily, ignoring case) is replaced by
                        // the new block, and the rules around it are kept.
                        if (lOutputCSS.IndexOf("/* OneImage Start */") < 0)
                        {
                            lOutputCSS = lOutputCSS + "\r\n" + vOutputCSS.ToString();
                        }
                        else
                        {
                            lOutputCSS = Regex.Replace(lOutputCSS, @"/\* OneImage Start \*/[\s\S]*?/\* OneImage End \*/", vOutputCSS.ToString(), RegexOptions.IgnoreCase);
                        }
                    }
                    else
                    {
                        lFileStream = new FileStream(vOutputCssPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                        lOutputCSS = vOutputCSS.ToString();
                    }

                    lWriter = new StreamWriter(lFileStream);
                    lWriter.Write(lOutputCSS);
                    lWriter.Flush();

                    // OutputCSS now mirrors what went to disk: the full stylesheet, not just the
                    // block.
                    vOutputCSS.Remove(0, vOutputCSS.Length);
                    vOutputCSS.Append(lOutputCSS);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing the writer also closes the file stream beneath it, so the later close of
                // that stream has nothing left to do.
                if (lG != null)
                {
                    lG.Dispose();
                    lG = null;
                }

                if (lWriter != null)
                {
                    lWriter.Close();
                    lWriter.Dispose();
                    lWriter = null;
                }

                if (lFileStream != null)
                {
                    lFileStream.Close();
                    lFileStream.Dispose();
                    lFileStream = null;
                }
            }
            
        }

        /// <summary>
        /// Appends the CSS rule for one placed image. The rule uses the image's size,
        /// OutputImageWebPath, and the negated X and Y as background-position, so the element shows
        /// only that cell of the sprite. An image at X 40, Y 0 gets "background-position: -40px
        /// 0px".
        /// </summary>
        private void AddCSSMap(CombineImage _Image)
        {
            string[] lStrArr;
            string lState;
            
            // Only the _over branch reads index 1, so a hover image's name must contain a dot.
            lStrArr = _Image.FileName.Split('.');
            lState = string.Empty;
            // "btn_over.png" becomes id "btnpng" and gets :hover and :focus rules pointing at its
            // own cell. "btn.png" gives the plain "#btnpng" rule, so the two files pair up on one
            // element.
            if (lStrArr[0].EndsWith("_over"))
            {
                _Image.FileName = lStrArr[0].Replace("_over", "") + lStrArr[1];
                lState = ":hover";
                _Image.FileName = _Image.FileName.Replace(".", "");
                // The literal braces are passed in as arguments {7} and {8}, because braces
                // written directly into an AppendFormat format string would be read as
                // placeholders.
                vOutputCSS.AppendFormat("#{0}{1}{7} height: {2}px; width: {3}px; background-image: url({4}); background-position: {5}px {6}px; {8}\r\n"
                    , _Image.FileName, lState, _Image.IMG.Height, _Image.IMG.Width, vOutputImageWebPath, _Image.X == 0 ? "0" : "-" + _Image.X, _Image.Y == 0 ? "0" : "-" + _Image.Y, "{", "}");
                
                lState = ":focus";
                vOutputCSS.AppendFormat("#{0}{1}{7} height: {2}px; width: {3}px; background-image: url({4}); background-position: {5}px {6}px; {8}\r\n"
                    , _Image.FileName, lState, _Image.IMG.Height, _Image.IMG.Width, vOutputImageWebPath, _Image.X == 0 ? "0" : "-" + _Image.X, _Image.Y == 0 ? "0" : "-" + _Image.Y, "{", "}");
            }
            else
            {
                _Image.FileName = _Image.FileName.Replace(".", "");
                vOutputCSS.AppendFormat("#{0}{1}{7} height: {2}px; width: {3}px; background-image: url({4}); background-position: {5}px {6}px; {8}\r\n"
                    , _Image.FileName, lState, _Image.IMG.Height, _Image.IMG.Width, vOutputImageWebPath, _Image.X == 0 ? "0" : "-" + _Image.X, _Image.Y == 0 ? "0" : "-" + _Image.Y, "{", "}");
            }
            
        }

        /// <summary>
        /// Scans ImageDirectory for the listed extensions and groups the loaded images by height
        /// into a fresh vImages, discarding rows from any earlier call.
        /// </summary>
        private void Indexer()
        {
            if (string.IsNullOrEmpty(vImageDirectory))
            {
                throw new Exception("ImageDirectory is null or empty.");
            }
            
            List<string> lFiles, lExts;
            CombineImage lImage;

            lExts = new List<string>();
            lExts.Add("*.jpg");
            lExts.Add("*.jpeg");
            lExts.Add("*.gif");
            lExts.Add("*.png");
            lExts.Add("*.ico");
            lExts.Add("*.bmp");
            lExts.Add("*.tif");

            lFiles = GetFiles(vImageDirectory, lExts);

            // An empty folder throws here, before any canvas is built.
            if (lFiles.Count < 1)
            {
                throw new Exception("No image files found in image directory.");
            }
            
            vImages = new SortedDictionary<int, List<CombineImage>>();
            foreach (string lFile in lFiles)
            {
                // The name is the file name alone, whatever the platform's separator.
                lImage = new CombineImage(0, 0, GetImageFromFile(lFile),
                    Path.GetFileName(lFile), lFile);

                if (!vImages.ContainsKey(lImage.IMG.Height))
                {
                    vImages.Add(lImage.IMG.Height, new List<CombineImage>());
                }

                vImages[lImage.IMG.Height].Add(lImage);
            }
        }

        /// <summary>
        /// Runs Directory.GetFiles once per pattern, so the list is ordered by extension first.
        /// That order decides left-to-right placement within a row. Returns null when the path or
        /// the pattern list is empty.
        /// </summary>
        private List<string> GetFiles(string _Path, List<string> _Pattern)
        {
            if (string.IsNullOrEmpty(_Path) || _Pattern.Count == 0)
            {
                return null;
            }
            else
            {
                List<string> lFiles = new List<string>();

                foreach (string lP in _Pattern)
                {
                    lFiles.AddRange(Directory.GetFiles(vImageDirectory, lP));
                }

                return lFiles;
            }
        }

        /// <summary>
        /// Reads a whole text file. FileShare.ReadWrite lets the read succeed while another handle
        /// has the file open for writing.
        /// </summary>
        private string GetFile(string _FilePath)
        {
            FileStream lFileStream = null;
            StreamReader lReader = null;
            string lStr = string.Empty;

            try
            {
                lFileStream = new FileStream(_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                lReader = new StreamReader(lFileStream);

                lStr = lReader.ReadToEnd();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (lReader != null)
                {
                    lReader.Close();
                    lReader.Dispose();
                    lReader = null;
                }

                if (lFileStream != null)
                {
                    lFileStream.Close();
                    lFileStream.Dispose();
                    lFileStream = null;
                }
            }

            return lStr;
        }

        /// <summary>
        /// Returns null when the file is missing. Otherwise it copies the whole file into a byte
        /// array and builds the image from a MemoryStream over that copy. The file stream can then
        /// close before returning, and the image never holds the source file open.
        /// </summary>
        private Image GetImageFromFile(string _FilePath)
        {
            FileStream lFileStream;
            BinaryReader lReader;
            MemoryStream lStream;
            byte[] lBytes;
            Image lImage = null;
            FileInfo lFi;

            if (!File.Exists(_FilePath))
            {
                return null;
            }

            lFileStream = null;
            lReader = null;
            lStream = null;
            lImage = null;

            try
            {
                lFi = new FileInfo(_FilePath);
                lBytes = new byte[lFi.Length];

                lFileStream = new FileStream(_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                lReader = new BinaryReader(lFileStream);

                lReader.Read(lBytes, 0, lBytes.Length);
                
                lStream = new MemoryStream(lBytes, 0, lBytes.Length);
                lImage = Image.FromStream(lStream);
            }
            catch
            {
                throw;
            }
            finally
            {
                // GDI+ may read the stream for as long as the image lives, so it is closed here
                // only when no image was made from it.
                if (lStream != null && lImage == null)
                {
                    lStream.Close();
                    lStream.Dispose();
                    lStream = null;
                }

                if (lReader != null)
                {
                    lReader.Close();
                    lReader = null;
                }

                if (lFileStream != null)
                {
                    lFileStream.Close();
                    lFileStream.Dispose();
                    lFileStream = null;
                }
            }

            return lImage;
        }
    }
}
