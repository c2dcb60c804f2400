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
                    // A name without a folder part is written in the current folder.
                    var folderPath = Path.GetDirectoryName(outputFilename);
                    if (folderPath != "" && !Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // Decoded before the old file is removed, so invalid base64 leaves the old
                    // file in place; the decode error goes to the caller.
                    var bytes = Convert.FromBase64String(base64img);
                    if (File.Exists(outputFilename))
                    {
                        File.Delete(outputFilename);
                    }
                    await File.WriteAllBytesAsync(outputFilename, bytes);
                }

            }
            catch (Exception)
            {
                throw;
            }
        }
#pragma warning restore CA1416 // Validar la compatibilidad de la plataforma

        public static async Task ArrByteToFile(byte[] byteimg, string outputFilename)
        {
            try
            {
                // Unlike the base64 version, a null or empty byte array still reaches the write
                // step, and a null one fails there, as any failed write does, to the caller.
                var folderPath = Path.GetDirectoryName(outputFilename);
                if (folderPath != "" && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                await File.WriteAllBytesAsync(outputFilename, byteimg);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
