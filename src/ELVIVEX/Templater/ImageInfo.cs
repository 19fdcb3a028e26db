using System.IO;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Image to insert in place of a tag.
    /// </summary>
    public class ImageInfo
    {
        /// <summary>
        /// Describes an encoded image.
        /// </summary>
        /// <param name="content">Stream with the encoded image</param>
        /// <param name="extension">File extension of the image's format</param>
        /// <param name="width">Width in pixels</param>
        /// <param name="horizontalResolution">Horizontal resolution in dots per inch</param>
        /// <param name="height">Height in pixels</param>
        /// <param name="verticalResolution">Vertical resolution in dots per inch</param>
        public ImageInfo(Stream content, string extension, int width, float horizontalResolution, int height, float verticalResolution)
        {
            Content = content;
            Extension = extension;
            Width = width;
            HorizontalResolution = horizontalResolution;
            Height = height;
            VerticalResolution = verticalResolution;
        }

        /// <summary>
        /// Stream with the encoded image
        /// </summary>
        public Stream Content { get; private set; }

        /// <summary>
        /// File extension of the image's format
        /// </summary>
        public string Extension { get; private set; }

        /// <summary>
        /// Width in pixels
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Height in pixels
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Horizontal resolution in dots per inch
        /// </summary>
        public float HorizontalResolution { get; private set; }

        /// <summary>
        /// Vertical resolution in dots per inch
        /// </summary>
        public float VerticalResolution { get; private set; }
    }
}
