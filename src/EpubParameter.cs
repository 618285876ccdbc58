/*
 * Holds the book metadata and output path that EpubHelper reads when it builds and writes an EPUB.
 */
namespace EpubSharpHelper
{
    public class EpubParameter
    {
        private string exportFileName;
        public string ExportFileName
        {
            get { return exportFileName; }
            set { exportFileName = value; }
        }

        private string author = "";
        public string Author
        {
            get { return author; }
            set { author = value; }
        }

        private string title = "";
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Defaults to "en", the book language used when the caller sets none.
        /// </summary>
        private string language = "en";
        public string Language
        {
            get { return language; }
            set { language = value; }
        }
    }
}
