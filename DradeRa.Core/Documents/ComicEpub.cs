using System;
using System.Collections.Generic;
using System.Text;

namespace DradeRa.Core.Documents
{
    public sealed class ComicPage
    {
        public string FileName { get; set; } = string.Empty;
        public string MediaType { get; set; } = string.Empty;
        public int Width { get; set; }
        public int Height { get; set; }
    }

    // 만화책 전자책(EPUB3, 펼쳐 보는 쪽 고정 레이아웃)의 글 부분.
    // 방향(rendition:spread)은 적지 않는다 — '넘기는 방향'은 사람이 고르는 것이다.
    public static class ComicEpub
    {
        public static string ContainerXml()
        {
            return
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
"<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
"  <rootfiles>\n" +
"    <rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/>\n" +
"  </rootfiles>\n" +
"</container>";
        }

        // 그림 한 장 = 쪽 글 하나. 그림 크기 안에서 비율을 유지해 펼쳐 본다.
        // 그림 크기를 모르거나 0 이면 1000×1500 으로 잡는다.
        public static string PageXhtml(ComicPage page, int index)
        {
            int width = page.Width > 0 ? page.Width : 1000;
            int height = page.Height > 0 ? page.Height : 1500;
            string title = "쪽 " + (index + 1);
            string source = "images/" + Esc(page.FileName);
            return
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
"<!DOCTYPE html>\n" +
"<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n" +
"<head><title>" + title + "</title><meta name=\"viewport\" content=\"width=" + width + ", height=" + height + "\"/></head>\n" +
"<body style=\"margin:0;padding:0\">\n" +
"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"\n" +
"     width=\"100%\" height=\"100%\" viewBox=\"0 0 " + width + " " + height + "\" preserveAspectRatio=\"xMidYMid meet\">\n" +
"  <image width=\"" + width + "\" height=\"" + height + "\" xlink:href=\"" + source + "\"/>\n" +
"</svg>\n" +
"</body>\n" +
"</html>";
        }

        public static string Opf(string title, string author, string bookId, IReadOnlyList<ComicPage> pages)
        {
            var manifest = new StringBuilder();
            manifest.AppendLine("  <manifest>");
            manifest.AppendLine("    <item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>");
            if (pages != null)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    manifest.AppendLine("    <item id=\"page" + (i + 1) + "\" href=\"page" + (i + 1) + ".xhtml\" media-type=\"application/xhtml+xml\"/>");
                    manifest.AppendLine("    <item id=\"img" + (i + 1) + "\" href=\"images/" + Esc(pages[i].FileName) + "\" media-type=\"" + Esc(pages[i].MediaType) + "\"/>");
                }
            }
            manifest.AppendLine("  </manifest>");

            var spine = new StringBuilder();
            spine.AppendLine("  <spine>");
            if (pages != null)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    spine.AppendLine("    <itemref idref=\"page" + (i + 1) + "\"/>");
                }
            }
            spine.AppendLine("  </spine>");

            var opf = new StringBuilder();
            opf.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            opf.AppendLine("<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"bookid\">");
            opf.AppendLine("  <metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">");
            opf.AppendLine("    <dc:identifier id=\"bookid\">" + Esc(bookId) + "</dc:identifier>");
            opf.AppendLine("    <dc:title>" + Esc(title) + "</dc:title>");
            opf.AppendLine("    <dc:language>ko</dc:language>");
            opf.AppendLine("    <dc:creator>" + Esc(author) + "</dc:creator>");
            opf.AppendLine("    <meta property=\"rendition:layout\">pre-paginated</meta>");
            opf.AppendLine("  </metadata>");
            opf.Append(manifest.ToString());
            opf.Append(spine.ToString());
            opf.AppendLine("</package>");
            // 끝의 줄바꿈을 다듬는다.
            return opf.ToString().TrimEnd('\n');
        }

        // 제목 + 쪽 이어주기만.
        public static string NavXhtml(string title, IReadOnlyList<ComicPage> pages)
        {
            var navs = new StringBuilder();
            if (pages != null)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    navs.AppendLine("  <li><a href=\"page" + (i + 1) + ".xhtml\">쪽 " + (i + 1) + "</a></li>");
                }
            }
            var nav = new StringBuilder();
            nav.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            nav.AppendLine("<!DOCTYPE html>");
            nav.AppendLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">");
            nav.AppendLine("<head><title>" + Esc(title) + "</title></head>");
            nav.AppendLine("<body>");
            nav.AppendLine("<nav epub:type=\"toc\" id=\"toc\">");
            nav.AppendLine("<h1>" + Esc(title) + "</h1>");
            nav.AppendLine("<ol>");
            nav.Append(navs.ToString());
            nav.AppendLine("</ol>");
            nav.AppendLine("</nav>");
            nav.AppendLine("</body>");
            nav.AppendLine("</html>");
            return nav.ToString().TrimEnd('\n');
        }

        // 그림 파일의 mime 종류를 이름에서 어림짐작한다(jpg·png·gif·webp). 모르는 종류는 '' 로 비운다.
        public static string MediaTypeOf(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            string lower = fileName.ToLowerInvariant();
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return "image/jpeg";
            if (lower.EndsWith(".png")) return "image/png";
            if (lower.EndsWith(".gif")) return "image/gif";
            if (lower.EndsWith(".webp")) return "image/webp";
            return "";
        }

        private static string Esc(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&apos;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
