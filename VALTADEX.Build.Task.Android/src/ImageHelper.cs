/*
 * Places an image in an output directory under a name the caller chooses. SVG sources are
 * converted by an external executable in converterDir; other files are copied, overwriting any
 * existing target.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VALTADEX.Build.Task.Android
{
    internal class ImageHelper
    {
        static void ConvertSVGToVectorDrawable(string converterDir, string inputFileName, string outputFileName)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = Path.Combine(converterDir, "SVGToVectorDrawable.exe");
                process.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\"", inputFileName, outputFileName);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                if (!process.Start())
                {
                    throw new Exception("Failed to convert SVG file");
                }

                // ExitCode can only be read once the process has exited, so the wait must come
                // first. Any nonzero code counts as a failed conversion.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("SVG converting faield (exit code {0})", process.ExitCode));
                }
            }
        }

        public static void PrepareImage(string converterDir, string inputDir, string inputFile, string outputDir, string outputFile)
        {
            string inputFileName = Path.Combine(inputDir, inputFile);
            string outputFileName = Path.Combine(outputDir, outputFile);

            // The extension test ignores case, so icon.SVG and icon.svg both go to the converter,
            // while a file with no extension is copied.
            if (string.Equals(Path.GetExtension(inputFileName), ".svg", StringComparison.OrdinalIgnoreCase))
            {
                ConvertSVGToVectorDrawable(converterDir, inputFileName, outputFileName);
            }
            else
            {
                File.Copy(inputFileName, outputFileName, true);
            }
        }
    }
}
