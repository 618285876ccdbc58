/*
 * Drives EpubHelper's static API end to end with xUnit. Each test writes its input files into a
 * fresh temporary folder, runs one conversion, then opens the finished book as a zip and checks
 * the text of its entries. Because the helper's parameters, callback and stop flag are static, the
 * constructor resets the parameters for every test instance, and tests run one at a time. The
 * tests cover text conversion with escaping and metadata, image conversion with progress
 * reporting, file-by-file collection, and cancelling through StopProcess.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using EpubSharpHelper;
using Xunit;

// EpubHelper keeps its state in static fields
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpubSharpHelper.Tests
{
    public class EpubHelperTests
    {
        // A dot in the folder name: CreateEpubFromImages must change only the file name
        private readonly string folder = Path.Combine(Path.GetTempPath(), "epub.test" + Guid.NewGuid().ToString("N"));
        private readonly string book;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an export path into
        /// its own empty folder.
        /// </summary>
        public EpubHelperTests()
        {
            Directory.CreateDirectory(folder);
            book = Path.Combine(folder, "book.epub");
            EpubParameter parameter = new EpubParameter();
            parameter.ExportFileName = book;
            EpubHelper.InitParameter(parameter);
        }

        private string WriteFile(string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Writes two 8x8 red PNGs and returns their paths in the order a, b, which is the order
        /// the progress assertions expect.
        /// </summary>
        private List<string> WriteImages()
        {
            List<string> images = new List<string>();
            foreach (string name in new[] { "a.png", "b.png" })
            {
                using (Bitmap bitmap = new Bitmap(8, 8))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Red);
                    }
                    bitmap.Save(Path.Combine(folder, name), ImageFormat.Png);
                }
                images.Add(Path.Combine(folder, name));
            }
            return images;
        }

        /// <summary>
        /// Reopens the book on every call, fails the test through Assert.NotNull if the entry is
        /// absent, and decodes the entry with StreamReader's default UTF-8.
        /// </summary>
        private string Entry(string name)
        {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(book)))
            {
                ZipArchiveEntry entry = zip.GetEntry(name);
                Assert.NotNull(entry);
                using (StreamReader reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        [Fact]
        public void TextFilesAndParametersEndUpInTheBook()
        {
            EpubParameter parameter = new EpubParameter();
            parameter.Title = "My Title";
            parameter.Author = "Ann Writer";
            parameter.Language = "fr";
            parameter.ExportFileName = book;
            EpubHelper.InitParameter(parameter);
            // One file uses "\r\n" and the other "\n", and the assertions expect both to become
            // "<br>", with "&" and "<x>" escaped as entities, and both files on page1.html.
            List<string> files = new List<string> { WriteFile("one.txt", "a & b\r\nline2"), WriteFile("two.txt", "<x>\nline3") };

            Assert.True(EpubHelper.CreateEpubFromText(files));

            string page = Entry("page1.html");
            Assert.Contains("a &amp; b<br>line2", page);
            Assert.Contains("&lt;x&gt;<br>line3", page);
            string opf = Entry("content.opf");
            Assert.Contains(">My Title<", opf);
            Assert.Contains(">Ann Writer<", opf);
            Assert.Contains(">fr<", opf);
        }

        [Fact]
        public void ImagesEndUpInTheBookAndReportProgress()
        {
            List<string> images = WriteImages();
            List<string> calls = new List<string>();
            EpubHelper.SetProcessProgressCallBack(delegate(int pos, int page) { calls.Add(pos + "," + page); return true; });

            Assert.True(EpubHelper.CreateEpubFromImages(images, ImageFormat.Png));

            // With two images, the callback runs once per image with pos and page both 0, then
            // both 1.
            Assert.Equal(new[] { "0,0", "1,1" }, calls);
            string html = Entry("page1.html");
            // The assertions expect each image stored under its name with a "_1" suffix, and
            // referenced by that name from the page.
            Assert.Contains("<img src=\"a_1.png\"", html);
            Assert.Contains("<img src=\"b_1.png\"", html);
            Assert.Contains("href=\"style.css\"", html);
            Assert.DoesNotContain("%%CONTENT%%", html);
            Assert.NotEmpty(Entry("style.css"));
            Assert.NotEmpty(Entry("a_1.png"));
            Assert.NotEmpty(Entry("b_1.png"));

            // A second run over the same images, with no callback set, writes the book again
            EpubHelper.SetProcessProgressCallBack(null);
            Assert.True(EpubHelper.CreateEpubFromImages(images, ImageFormat.Png));
            // The count is still 2 after the second run, so a null callback makes no further calls
            // and does not stop the run.
            Assert.Equal(2, calls.Count);
        }

        [Fact]
        public void FileByFileCollectsEveryExistingFile()
        {
            EpubHelper.InitSingleEpub();
            Assert.True(EpubHelper.GenerateEpubFromFile(WriteFile("one.txt", "first")));
            Assert.True(EpubHelper.GenerateEpubFromFile(WriteFile("two.txt", "second")));
            // A path that does not exist still returns true; the page checks below only look for
            // the two existing files' text.
            Assert.True(EpubHelper.GenerateEpubFromFile(Path.Combine(folder, "missing.txt")));

            Assert.True(EpubHelper.GenerateEpub());

            string page = Entry("page1.html");
            // Each text file's content is expected inside its own div of class "page", both on the
            // same page1.html.
            Assert.Contains("<div class=\"page\">first</div>", page);
            Assert.Contains("<div class=\"page\">second</div>", page);
        }

        [Fact]
        public void StopProcessWritesNoBook()
        {
            // The callback stops the run at the first image, so the create call returns false and
            // no book file is left behind.
            EpubHelper.SetProcessProgressCallBack(delegate(int pos, int page) { EpubHelper.StopProcess(); return true; });
            Assert.False(EpubHelper.CreateEpubFromImages(WriteImages(), ImageFormat.Png));
            Assert.False(File.Exists(book));

            EpubHelper.InitSingleEpub();
            EpubHelper.GenerateEpubFromFile(WriteFile("one.txt", "first"));
            // A stop between two additions makes the later GenerateEpub return false without
            // writing the book.
            EpubHelper.StopProcess();
            EpubHelper.GenerateEpubFromFile(WriteFile("two.txt", "second"));
            Assert.False(EpubHelper.GenerateEpub());
            Assert.False(File.Exists(book));
        }
    }
}
