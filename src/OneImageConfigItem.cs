/*
 * Plain holder for one configured sprite: image folder, output PNG path, output CSS path and the
 * PNG's web address, all empty by default. The module copies these values into a new builder for
 * each build.
 */
namespace WebsiteHandler
{
    public class OneImageConfigItem
    {
        private string vImageDirectory;
        private string vOutputImagePath;
        private string vOutputCssPath;
        private string vOutputImageWebPath;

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

        public OneImageConfigItem()
        {
            vImageDirectory = string.Empty;
            vOutputImagePath = string.Empty;
            vOutputCssPath = string.Empty;
            vOutputImageWebPath = string.Empty;
        }

        /// <summary>
        /// Takes the image folder first, while the builder's four-argument constructor starts with
        /// the output image path. The two argument lists are not interchangeable.
        /// </summary>
        public OneImageConfigItem(string _ImageDirectory, string _OutputImagePath, string _OutputCssPath, string _OutputImageWebPath)
        {
            vImageDirectory = _ImageDirectory;
            vOutputImagePath = _OutputImagePath;
            vOutputCssPath = _OutputCssPath;
            vOutputImageWebPath = _OutputImageWebPath;
        }
    }
}
