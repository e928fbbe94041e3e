/*
 * Holds one source image for the sprite builder, with its file name, its full path and the X and Y
 * offset it gets on the combined canvas. Every constructor sets the offsets to 0 unless values are
 * passed in. They are filled in when the image is drawn. Name and path start empty unless given.
 */
using System.Drawing;

namespace WebsiteHandler
{
    public class CombineImage
    {
        /// <summary>
        /// Left edge of the image on the sprite canvas in pixels. The CSS writer turns a nonzero
        /// value into a negative background offset.
        /// </summary>
        private int vX;
        private int vY;
        private Image vIMG;
        /// <summary>
        /// The bare file name with its extension. The CSS writer overwrites it with the element id
        /// it builds from it.
        /// </summary>
        private string vFileName;
        private string vFilePath;

        public int X
        {
            get
            {
                return vX;
            }
            set
            {
                vX = value;
            }
        }

        public int Y
        {
            get
            {
                return vY;
            }
            set
            {
                vY = value;
            }
        }

        public Image IMG
        {
            get
            {
                return vIMG;
            }
            set
            {
                vIMG = value;
            }
        }

        public string FileName
        {
            get
            {
                return vFileName;
            }
            set
            {
                vFileName = value;
            }
        }

        public string FilePath
        {
            get
            {
                return vFilePath;
            }
            set
            {
                vFilePath = value;
            }
        }

        public CombineImage()
        {
            vX = 0;
            vY = 0;
            vIMG = null;
            vFileName = string.Empty;
            vFilePath = string.Empty;
        }

        public CombineImage(int _X, int _Y)
        {
            vX = _X;
            vY = _Y;
            vIMG = null;
            vFileName = string.Empty;
            vFilePath = string.Empty;
        }

        public CombineImage(int _X, int _Y, Image _Image)
        {
            vX = _X;
            vY = _Y;
            vIMG = _Image;
            vFileName = string.Empty;
            vFilePath = string.Empty;
        }

        public CombineImage(Image _Image)
        {
            vX = 0;
            vY = 0;
            vIMG = _Image;
            vFileName = string.Empty;
            vFilePath = string.Empty;
        }

        public CombineImage(int _X, int _Y, Image _Image, string _FileName, string _FilePath)
        {
            vX = _X;
            vY = _Y;
            vIMG = _Image;
            vFileName = _FileName;
            vFilePath = _FilePath;
        }
    }
}
