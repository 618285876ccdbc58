/*
 * Builds an EPUB book through EpubHelper from the command line. The first argument is the output
 * path, and the rest are input files. It fills an EpubParameter, installs a console progress
 * callback, and then picks image or text mode from the extension of the first input file alone.
 * The outcome maps to exit code 0 when a book was written and 1 otherwise, including on usage
 * errors and exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using EpubSharpHelper;

namespace Example
{
    /// <summary>
    /// Example.exe &lt;book.epub&gt; &lt;file&gt;... : makes a book from images or from text files.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <book.epub> <file>...");
                return 1;
            }

            EpubParameter parameter = new EpubParameter();
            parameter.ExportFileName = args[0];
            // The title is the output name without folder or extension, so "out/novel.epub" gives
            // "novel".
            parameter.Title = Path.GetFileNameWithoutExtension(args[0]);
            parameter.Author = "EpubSharpHelper Example";
            // The parameter is stored before the create calls below, which run after it.
            EpubHelper.CurrentEpubParameter = parameter;

            EpubHelper.SetProcessProgressCallBack(delegate(int pos, int page)
            {
                // pos counts from 0, so the first image prints "Image 1 done".
                Console.WriteLine("Image {0} done", pos + 1);
                return true;
            });

            List<string> files = new List<string>(args);
            files.RemoveAt(0);
            // Only the first input's extension chooses the mode, so a mixed list goes whole to one
            // method.
            string extension = Path.GetExtension(files[0]).ToLowerInvariant();

            try
            {
                bool isCreateEpub;
                if (Array.IndexOf(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }, extension) >= 0)
                {
                    // Only .jpg and .jpeg select JPEG, so .png, .bmp and .gif inputs are all
                    // passed with ImageFormat.Png.
                    ImageFormat format = extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
                    isCreateEpub = EpubHelper.CreateEpubFromImages(files, format);
                }
                else
                {
                    isCreateEpub = EpubHelper.CreateEpubFromText(files);
                }
                Console.WriteLine(isCreateEpub ? "Book written: " + args[0] : "No book written");
                return isCreateEpub ? 0 : 1;
            }
            catch (Exception error)
            {
                // The inner exception's message is appended directly after the outer one, with no
                // separator.
                Console.WriteLine("Error: " + error.Message + (error.InnerException != null ? error.InnerException.Message : ""));
                return 1;
            }
        }
    }
}
