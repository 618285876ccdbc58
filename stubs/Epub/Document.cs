// Stand-in for the outside Epub library that EpubSharpHelper calls, written from its callers:
// only the members they use. Generate writes a real EPUB 2 book from what was added.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Epub
{
    public class Document
    {
        // Dublin Core element name and value, in the order added
        private List<KeyValuePair<string, string>> metadata = new List<KeyValuePair<string, string>>();
        // File name in the book and its content, in the order added
        private List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
        private List<string> pages = new List<string>();
        private SortedList<int, string> navPoints = new SortedList<int, string>();

        public void AddAuthor(string author)
        {
            metadata.Add(new KeyValuePair<string, string>("creator", author));
        }

        public void AddTitle(string title)
        {
            metadata.Add(new KeyValuePair<string, string>("title", title));
        }

        public void AddLanguage(string language)
        {
            metadata.Add(new KeyValuePair<string, string>("language", language));
        }

        public void AddStylesheetData(string name, string content)
        {
            files.Add(new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(content)));
        }

        public void AddImageData(string name, byte[] data)
        {
            files.Add(new KeyValuePair<string, byte[]>(name, data));
        }

        /// <summary>
        /// Pages are read in the order they are added.
        /// </summary>
        public void AddXhtmlData(string name, string content)
        {
            files.Add(new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(content)));
            pages.Add(name);
        }

        public void AddNavPoint(string label, string content, int playOrder)
        {
            navPoints[playOrder] = "<navPoint id=\"nav" + playOrder + "\" playOrder=\"" + playOrder + "\"><navLabel><text>"
                + SecurityElement.Escape(label) + "</text></navLabel><content src=\"" + SecurityElement.Escape(content) + "\"/></navPoint>";
        }

        /// <summary>
        /// Writes the book as a zip at path, replacing any file there.
        /// </summary>
        public void Generate(string path)
        {
            string identifier = "urn:uuid:" + Guid.NewGuid();
            string title = string.Empty;
            StringBuilder opf = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"BookId\">\n"
                + "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n"
                + "<dc:identifier id=\"BookId\">" + identifier + "</dc:identifier>\n");
            foreach (var item in metadata)
            {
                opf.AppendFormat("<dc:{0}>{1}</dc:{0}>\n", item.Key, SecurityElement.Escape(item.Value));
                if (item.Key == "title")
                {
                    title = item.Value;
                }
            }
            opf.Append("</metadata>\n<manifest>\n<item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>\n");
            for (int i = 0; i < files.Count; i++)
            {
                opf.AppendFormat("<item id=\"item{0}\" href=\"{1}\" media-type=\"{2}\"/>\n",
                    i, SecurityElement.Escape(files[i].Key), MediaType(files[i].Key));
            }
            opf.Append("</manifest>\n<spine toc=\"ncx\">\n");
            foreach (var page in pages)
            {
                opf.AppendFormat("<itemref idref=\"item{0}\"/>\n", files.FindIndex(f => f.Key == page));
            }
            opf.Append("</spine>\n</package>\n");

            string ncx = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\">\n"
                + "<head><meta name=\"dtb:uid\" content=\"" + identifier + "\"/></head>\n"
                + "<docTitle><text>" + SecurityElement.Escape(title) + "</text></docTitle>\n"
                + "<navMap>\n" + string.Join("\n", navPoints.Values) + "\n</navMap>\n</ncx>\n";

            using (ZipArchive zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create))
            {
                // The mimetype comes first; on net48 System.IO.Compression deflates it like every entry
                AddEntry(zip, "mimetype", Encoding.ASCII.GetBytes("application/epub+zip"));
                AddEntry(zip, "META-INF/container.xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                    + "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n"
                    + "<rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n"
                    + "</container>\n"));
                AddEntry(zip, "content.opf", Encoding.UTF8.GetBytes(opf.ToString()));
                AddEntry(zip, "toc.ncx", Encoding.UTF8.GetBytes(ncx));
                foreach (var file in files)
                {
                    AddEntry(zip, file.Key, file.Value);
                }
            }
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] data)
        {
            using (Stream stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private static string MediaType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".html":
                case ".xhtml":
                    return "application/xhtml+xml";
                case ".css":
                    return "text/css";
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
