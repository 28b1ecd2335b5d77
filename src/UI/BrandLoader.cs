/*
 * Loads pictures and the app icon from resources embedded in the executing assembly, found by file
 * name under an Assets folder. A missing or unreadable asset leaves the UI unchanged instead of
 * throwing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MzansiCall.UI
{
    public static class BrandLoader
    {
        public static void LoadPicture(PictureBox pictureBox, string fileName)
        {
            try
            {
                using var stream = OpenEmbeddedResource(fileName);
                if (stream is null)
                {
                    return;
                }

                // GDI+ needs an image's source stream to stay open while the image lives, so a
                // Bitmap copy is assigned before the stream is disposed.
                using var image = Image.FromStream(stream);
                pictureBox.Image = new Bitmap(image);
            }
            catch
            {
                // Keep the UI usable if an asset is missing.
            }
        }

        public static Icon? LoadAppIcon()
        {
            try
            {
                using var stream = OpenEmbeddedResource("MzansiCall.ico");
                if (stream is null)
                {
                    return null;
                }

                using var icon = new Icon(stream);
                // The clone stays usable after the stream and the original icon are disposed on
                // return.
                return (Icon)icon.Clone();
            }
            catch
            {
                return null;
            }
        }

        private static Stream? OpenEmbeddedResource(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Matching is a case-insensitive suffix, so "logo.png" finds any resource ending in
            // ".Assets.logo.png" whatever its namespace prefix, and the first match wins.
            var suffix = ".Assets." + fileName;
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

            return resourceName is null ? null : assembly.GetManifestResourceStream(resourceName);
        }
    }
}
