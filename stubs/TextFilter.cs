// Stand-in for the Windows IFilter document filters, which are not on this machine: plain text,
// HTML through HtmlAgilityPack, and RTF through RtfPipe's HTML; any other file type is refused.
using System;
using System.IO;
using System.Text;
using HtmlAgilityPack;

namespace TextUtilities
{
	public class TextFilter
	{
		public class TextFilterException : Exception
		{
			public TextFilterException(string Message) : base(Message)
			{
			}
		}

		/// <summary>
		/// Elements whose text stands apart from the text around them.
		/// </summary>
		private static readonly string[] Blocks = { "p", "div", "br", "td", "th", "tr", "li", "dt", "dd",
			"h1", "h2", "h3", "h4", "h5", "h6", "title", "blockquote", "pre", "table", "ul", "ol", "hr" };

		public static StringBuilder Convert(string fileName)
		{
			HtmlDocument Document = new HtmlDocument();

			switch (Path.GetExtension(fileName).ToLower())
			{
				case ".txt":
					return new StringBuilder(File.ReadAllText(fileName));
				case ".htm":
				case ".html":
					Document.Load(fileName, Encoding.UTF8);
					break;
				case ".rtf":
					Document.LoadHtml(RtfPipe.Rtf.ToHtml(File.ReadAllText(fileName)));
					break;
				default:
					throw new TextFilterException("No filter for " + fileName);
			}

			StringBuilder Text = new StringBuilder();
			AppendText(Document.DocumentNode, Text);
			return Text;
		}

		private static void AppendText(HtmlNode Node, StringBuilder Text)
		{
			if (Node.NodeType == HtmlNodeType.Text)
				Text.Append(HtmlEntity.DeEntitize(Node.InnerText));
			else if (Node.NodeType != HtmlNodeType.Comment && Node.Name != "script" && Node.Name != "style")
			{
				bool Block = Array.IndexOf(Blocks, Node.Name) >= 0;
				if (Block)
					Text.Append('\n');
				foreach (HtmlNode Child in Node.ChildNodes)
					AppendText(Child, Text);
				if (Block)
					Text.Append('\n');
			}
		}
	}
}
