/*
 * Builds a single-page EPUB book from image files or from text files, taking metadata and the
 * output path from the static CurrentEpubParameter. Each create method makes its own document,
 * wraps every input in a div, puts the joined divs into the embedded page.html template and writes
 * the file. A second, stepwise path shares static state: InitSingleEpub starts the document,
 * GenerateEpubFromFile appends one text file at a time to divString, and GenerateEpub writes it.
 * The static IsCancelProcess flag, set by StopProcess, lets a caller stop a run before the file is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Epub;

namespace EpubSharpHelper
{
    public class EpubHelper
    {
        /// <summary>
        /// Signature of the per-image progress hook registered through SetProcessProgressCallBack.
        /// </summary>
        public delegate bool ProgressCallBack(int Pos, int Page);
        private static ProgressCallBack progressCallBack;
        private static Assembly CurrentAssembly;
        /// <summary>
        /// Reset to false at the start of each create call and by InitSingleEpub, so StopProcess
        /// affects only a run already in progress.
        /// </summary>
        public static bool IsCancelProcess = false;

        /// <summary>
        /// Starts with EpubParameter defaults (empty author and title, language "en", null export
        /// path) until InitParameter replaces it.
        /// </summary>
        private static EpubParameter currentEpubParameter = new EpubParameter();
        public static EpubParameter CurrentEpubParameter
        {
            get { return EpubHelper.currentEpubParameter; }
            set { EpubHelper.currentEpubParameter = value; }
        }

        /// <summary>
        /// Shared by InitSingleEpub, GenerateEpubFromFile and GenerateEpub; the create methods
        /// declare locals of the same names and leave these untouched.
        /// </summary>
        public static Document epub = null;
        public static string divString = string.Empty;
        public static string page_template = string.Empty;

        /// <summary>
        /// Opening tag of each page div; the create methods put a "*" before the first one so it
        /// can be found and rewritten to a bare &lt;div&gt; after the loop.
        /// </summary>
        private const string divTag = "<div class=\"page\">";
        private const string StyleName = "style.css";

        public static void SetProcessProgressCallBack(ProgressCallBack callBack)
        {
            progressCallBack = callBack;
        }

        /// <summary>
        /// Looks up the embedded resource named after this class's namespace plus the file name,
        /// e.g. "style.css" gives "EpubSharpHelper.style.css"; the result is null when no such
        /// resource exists.
        /// </summary>
        private static Stream GetResourceStream(string fileName)
        {
            string namespaceName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace;
            System.Reflection.Assembly AssemblyInfo = System.Reflection.Assembly.GetExecutingAssembly();
            string FullfileName = namespaceName + "." + fileName;
            return AssemblyInfo.GetManifestResourceStream(FullfileName);
        }

        /// <summary>
        /// Reads a whole embedded resource as UTF-8 text; a missing resource yields an empty
        /// string, so the stylesheet or template is empty rather than an error.
        /// </summary>
        private static string FileToString(string fileName)
        {
            string fileContent = string.Empty;

            Stream st = GetResourceStream(fileName);

            if (st != null)
            {
                byte[] bt = new byte[st.Length];
                st.Read(bt, 0, (int)st.Length);
                fileContent = System.Text.Encoding.UTF8.GetString(bt);
            }

            return fileContent;
        }

        /// <summary>
        /// Init Parameter
        /// </summary>
        public static void InitParameter(EpubParameter currentEpubParameter)
        {
            // Stores the reference, so later calls read author, title, language and ExportFileName
            // from this object at the time they run.
            CurrentEpubParameter = currentEpubParameter;
        }

        /// <summary>
        /// Stop process
        /// </summary>
        public static void StopProcess()
        {
            IsCancelProcess = true;
        }

        /// <summary>
        /// Create images to epub
        /// </summary>
        public static bool CreateEpubFromImages(List<string> images, System.Drawing.Imaging.ImageFormat extension)
        {
            bool isCreateEpub = false;
            IsCancelProcess = false;

            try
            { 
                //Build objects to create Epub file
                Epub.Document epub = new Epub.Document();
                epub.AddAuthor(CurrentEpubParameter.Author);
                epub.AddTitle(CurrentEpubParameter.Title);
                epub.AddLanguage(CurrentEpubParameter.Language);
                epub.AddStylesheetData(StyleName, FileToString(StyleName));

                string page_template = FileToString("page.html");
                string xhtml_page = string.Empty;

                // The whole book is one XHTML page, page1.html, with a single navigation entry
                // pointing to it.
                int pageNumber = 1;
                string pageName = string.Format("page{0}.html", pageNumber);

                epub.AddNavPoint("EpubBook", pageName, pageNumber);

                if (images.Count > 0)
                {
                    string imageName = string.Empty;
                    // The "*" marks the start: two images give "*<div class=\"page\">...</div>"
                    // then a second page div, and the replace after the loop turns the first into
                    // "<div>...</div>" while the second keeps class page.
                    string divString = "*";
                    int i = 0; // arg for callBack
                    string _tempImage = string.Empty;
                    foreach (var image in images)
                    {
                        // Checked once before each image; a cancel ends the run with no file
                        // written.
                        if (IsCancelProcess)
                        {
                            return false;
                        }

                        {
                            // The copy is a new temp file, deleted once the image is read.
                            _tempImage = Path.GetTempFileName();
                            File.Copy(image, _tempImage, true);
                        }

                        // Every dot in the file name gets "_1": c:\\page1.jpg gives page1_1.jpg
                        imageName = Path.GetFileName(image).Replace(".", "_1.");

                        // The bitmap is decoded from the temp copy and re-encoded into the
                        // caller's format before it is stored; the stored name keeps the original
                        // extension.
                        Bitmap bm = new Bitmap(_tempImage, true);
                        MemoryStream imgMemoryStream = new MemoryStream();
                        bm.Save(imgMemoryStream, extension);
                        epub.AddImageData(imageName, imgMemoryStream.ToArray());
                        divString = divString + divTag 
                            + "<img src=\"" + System.Net.WebUtility.HtmlEncode(imageName) + "\" alt=\"\"/></div>" + Environment.NewLine;

                        // Skipped if SetProcessProgressCallBack was never called; the return value
                        // is ignored, so cancelling works only through IsCancelProcess. Both
                        // arguments carry the same zero-based index.
                        if (progressCallBack != null)
                        {
                            progressCallBack(i, i);
                        }
                        i++;

                        // The bitmap is disposed before the temp copy is deleted, because a Bitmap
                        // loaded from a file holds that file open.
                        imgMemoryStream.Close();
                        bm.Dispose();
                        File.Delete(_tempImage);
                    }
                    //riplace All content
                    divString = divString.Replace("*<div class=\"page\">", "<div>");
                    xhtml_page = page_template.Replace("%%CONTENT%%", divString);
                }

                // With an empty list xhtml_page is still empty, so the book gets an empty
                // page1.html.
                epub.AddXhtmlData(pageName, xhtml_page);

                // Catches a StopProcess that arrived during the last image or after the loop,
                // before anything is written.
                if (IsCancelProcess)
                {
                    return false;
                }

                epub.Generate(CurrentEpubParameter.ExportFileName);
                isCreateEpub = true;
            }
            catch (Exception error)
            {
                isCreateEpub = false;
                // Any failure, even in one image, is rethrown wrapped, so callers get an exception
                // rather than false; false comes back only on cancel.
                throw new Exception("CreateEpubFromImages Error : ", error);
            }

            return isCreateEpub;
        }

        /// <summary>
        /// Create Text to epub
        /// </summary>
        /// <param name="ocrTexts">Paths of the text files</param>
        public static bool CreateEpubFromText(List<string> ocrTexts)
        {
            bool isCreateEpub = false;
            IsCancelProcess = false;

            try
            {
                //Build objects to create Epub file
                Epub.Document epub = new Epub.Document();
                epub.AddAuthor(CurrentEpubParameter.Author);
                epub.AddTitle(CurrentEpubParameter.Title);
                epub.AddLanguage(CurrentEpubParameter.Language);
                epub.AddStylesheetData(StyleName, FileToString(StyleName));

                string page_template = FileToString("page.html");
                string xhtml_page = string.Empty;

                int pageNumber = 1;
                string pageName = string.Format("page{0}.html", pageNumber);

                epub.AddNavPoint("EpubBook", pageName, pageNumber);

                if (ocrTexts.Count > 0)
                {
                    string divString = "*";
                    foreach (var ocrText in ocrTexts)
                    {
                        // Text is HTML-encoded first so any markup shows as text, then line breaks
                        // become <br>; "\r\n" is replaced before "\n" so a Windows break gives one
                        // <br>, not two.
                        divString = divString + divTag
                            + System.Net.WebUtility.HtmlEncode(File.ReadAllText(ocrText)).Replace("\r\n", "<br>").Replace("\n", "<br>")
                            + "</div>" + Environment.NewLine;
                    }
                    //riplace All content
                    divString = divString.Replace("*<div class=\"page\">", "<div>");
                    xhtml_page = page_template.Replace("%%CONTENT%%", divString);
                }

                epub.AddXhtmlData(pageName, xhtml_page);

                // The only cancel check in this method, so StopProcess cannot interrupt reading
                // the files, only the write.
                if (IsCancelProcess)
                {
                    return false;
                }

                epub.Generate(CurrentEpubParameter.ExportFileName);
                isCreateEpub = true;
            }
            catch (Exception error)
            {
                isCreateEpub = false;
                throw new Exception("CreateEpubFromImages Error : ", error);
            }

            return isCreateEpub;
        }

        /// <summary>
        /// Clears collected text and the cancel flag and starts a new document; call again before
        /// each new book.
        /// </summary>
        public static void InitSingleEpub()
        {
            divString = string.Empty;
            IsCancelProcess = false;

            // Metadata is copied into the document now; ExportFileName is read later, when
            // GenerateEpub writes.
            epub = new Epub.Document();
            epub.AddAuthor(CurrentEpubParameter.Author);
            epub.AddTitle(CurrentEpubParameter.Title);
            epub.AddLanguage(CurrentEpubParameter.Language);
            epub.AddStylesheetData(StyleName, FileToString(StyleName));

            page_template = FileToString("page.html");
        }

        public static bool GenerateEpubFromFile(string ocrTextName)
        {
            bool isCreateEpub = false;

            try
            {
                // A missing file is skipped and still returns true; a read failure is rethrown
                // wrapped.
                if (File.Exists(ocrTextName))
                {
                    // Same encoding and line-break handling as CreateEpubFromText, but no "*"
                    // marker is added.
                    divString = divString + divTag
                        + System.Net.WebUtility.HtmlEncode(File.ReadAllText(ocrTextName)).Replace("\r\n", "<br>").Replace("\n", "<br>")
                        + "</div>" + Environment.NewLine;
                }
                isCreateEpub = true;
            }
            catch (Exception error)
            {
                isCreateEpub = false;
                throw new Exception("CreateEpubFromImages Error : ", error);
            }

            return isCreateEpub;
        }

        /// <summary>
        /// Does not reset IsCancelProcess, so a StopProcess after InitSingleEpub prevents writing.
        /// </summary>
        public static bool GenerateEpub()
        {
            if (IsCancelProcess)
            {
                return false;
            }
            bool isCreateEpub = false;
            try
            {
                int pageNumber = 1;
                string pageName = string.Format("page{0}.html", pageNumber);

                //riplace All content
                divString = divString.Replace("*<div class=\"page\">", "<div>");
                string xhtml_page = page_template.Replace("%%CONTENT%%", divString);

                // Needs InitSingleEpub first: otherwise epub is null, this throws, and the catch
                // passes the wrapped exception to the caller.
                epub.AddNavPoint("EpubBook", pageName, pageNumber);
                epub.AddXhtmlData(pageName, xhtml_page);

                if (IsCancelProcess)
                {
                    return false;
                }
                epub.Generate(CurrentEpubParameter.ExportFileName);
                isCreateEpub = true;
            }
            catch (Exception error)
            {
                isCreateEpub = false;
                throw new Exception("CreateEpubFromImages Error : ", error);
            }

            return isCreateEpub;
        }
    }
}
