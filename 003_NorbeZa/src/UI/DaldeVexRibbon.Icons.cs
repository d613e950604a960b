using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeZa.UI
{
    public static partial class DaldeVexRibbon
    {
        /// <summary>
        /// Icon file read fully into memory and frozen, so the file is not kept open and the image
        /// can be shared by every button. Null when the file is missing or is not an image.
        /// </summary>
        private static ImageSource LoadBitmap(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Solid colour plate with the brand art inset: the same plate as the accent icons.</summary>
        private static ImageSource MakeSolidPlate(ImageSource source, int size, string fillHex, string edgeHex)
            => MakePlateIcon(source, size, fillHex, edgeHex);
    }
}
