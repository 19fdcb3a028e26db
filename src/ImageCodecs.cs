using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Templating
{
    /// <summary>
    /// Класс обработки изображений.
    /// </summary>
    internal abstract class ImageCodecs
    {
        // Хранилище кодеков изображений по идентификатору формата.
        static readonly Dictionary<Guid, ImageCodecInfo> imagesFormat;

        // Статический конструктор инициализирует хранилище.
        static ImageCodecs()
        {
            var images = ImageCodecInfo.GetImageEncoders();

            imagesFormat = new Dictionary<Guid, ImageCodecInfo>();

            for (int index = 0; index < images.Length; index++)
            {
                var image = images[index];

                // When several encoders share a FormatID, the last one returned wins.
                imagesFormat[image.FormatID] = image;
            }
        }

        /// <summary>
        /// Проводит обработку изображения.
        /// </summary>
        /// <param name="image">Исходное изображение.</param>
        /// <returns>Информация об обработанном изображении или исходный объект, если он не является изображением.</returns>
        public static object NormalizeImage(object image, string name, string[] names)
        {
            Image bitmap;

            if ((bitmap = image as Image) != null)
            {
                return Process(bitmap);
            }

            Icon icon;

            if ((icon = image as Icon) != null)
            {
                // ToBitmap creates a new image, disposed once its encoded copy is taken.
                using (var converted = icon.ToBitmap())
                    return Process(converted);
            }

            return image;
        }

        /// <summary>
        /// Проводит обработку изображения.
        /// </summary>
        /// <param name="image">Исходное изображение.</param>
        /// <returns>Информация об обработанном изображении.</returns>
        static ELVIVEX.Templater.ImageInfo Process(Image image)
        {
            string format;
            ImageCodecInfo imageFormat;
            ImageFormat imageFormatInstance;
            
            if (imagesFormat.TryGetValue(image.RawFormat.Guid, out imageFormat)) // Если для формата изображения есть кодек.
            {
                // The codec's description, lowercased, is reported as the format name.
                format = imageFormat.FormatDescription.ToLowerInvariant();
                imageFormatInstance = image.RawFormat;
            }
            else // Во всех остальных случаях выполяется нормализация изображения в формат по умолчанию.
            {
                format = StringTable.jbq(43100);
                // Raw formats without a registered encoder, such as in-memory bitmaps, are saved
                // as PNG.
                imageFormatInstance = ImageFormat.Png;
            }

            var stream = new SeekableBuffer();

            image.Save(stream, imageFormatInstance);

            // Rewinding lets consumers read the encoded image from the start.
            stream.Position = 0;
            
            return new ELVIVEX.Templater.ImageInfo(stream, format, image.Width, image.HorizontalResolution, image.Height, image.VerticalResolution);
        }
    }
}
