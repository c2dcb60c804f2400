using System;
using System.IO;
using System.Threading.Tasks;

namespace Service.common.Utils
{
    /// <summary>
    /// Static helpers that write image bytes to a path, creating the target folder first when it is
    /// absent.
    /// </summary>
    public static class FileUtils
    {

#pragma warning disable CA1416 // Validar la compatibilidad de la plataforma
        public static async Task Base64ToFile(string base64img, string outputFilename)
        {
            try
            {
                // A null or empty string writes nothing and leaves any existing file in place.
                if (!string.IsNullOrEmpty(base64img))
                {
                    var folderPath = Path.GetDirectoryName(outputFilename);
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // The old file is removed before decoding, so invalid base64 still leaves no
                    // file behind; the catch then hides the decode error.
                    if (File.Exists(outputFilename))
                    {
                        File.Delete(outputFilename);
                    }
                    await File.WriteAllBytesAsync(outputFilename, Convert.FromBase64String(base64img));
                }

            }
            catch (Exception)
            {
            }
        }
#pragma warning restore CA1416 // Validar la compatibilidad de la plataforma

        public static async Task ArrByteToFile(byte[] byteimg, string outputFilename)
        {
            try
            {
                // Unlike the base64 version, a null or empty byte array still reaches the write
                // step.
                var folderPath = Path.GetDirectoryName(outputFilename);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                await File.WriteAllBytesAsync(outputFilename, byteimg);
            }
            catch (Exception)
            {
            }
        }
    }
}
