using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BRINOFEN
{
  public class mxImage
  {
    /// <summary>
    /// Reads the size and bits per pixel of an image file; false when it cannot be read.
    /// </summary>
    public static bool GetImageInfo( String filepath, out int width, out int height, out int depth )
    {
      width = height = depth = 0;
      try
      {
        using ( Image image = Image.FromFile(filepath) )
        {
          width = image.Width;
          height = image.Height;
          depth = Image.GetPixelFormatSize(image.PixelFormat);
        }
        return true;
      }
      catch ( Exception )
      {
        return false;
      }
    }

    /// <summary>
    /// Writes the image into outputFolder under its own name: a PNG when it has an alpha channel
    /// (channels 4), else a JPEG (channels 3). False when it cannot be read or written.
    /// </summary>
    public static bool ProcessImage( String filepath, String outputFolder, out String outputFilepath, out int channels )
    {
      outputFilepath = null;
      channels = 0;
      try
      {
        using ( Image image = Image.FromFile(filepath) )
        {
          channels = Image.IsAlphaPixelFormat(image.PixelFormat) ? 4 : 3;
          outputFilepath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(filepath) + ( channels > 3 ? ".png" : ".jpg" ));
          image.Save(outputFilepath, channels > 3 ? ImageFormat.Png : ImageFormat.Jpeg);
        }
        return true;
      }
      catch ( Exception )
      {
        return false;
      }
    }
  }
}
