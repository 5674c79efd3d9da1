// Stands in for the HtmlToOpenXml library, which is not served here: HTML body to Word paragraphs.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlToOpenXml.IO;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace HtmlToOpenXml;

public class HtmlConverter(MainDocumentPart mainPart, IWebRequest? webRequester = null)
{
	private const long EmuPerPixel = 9525;
	private const int DefaultPictureSize = 96;

	private static readonly HashSet<string> BlockTags =
	[
		"P", "DIV", "H1", "H2", "H3", "H4", "H5", "H6", "LI", "BLOCKQUOTE", "PRE", "TD", "TH"
	];

	private readonly List<OpenXmlCompositeElement> _paragraphs = [];
	private Paragraph? _paragraph;
	private bool _lineHasText;
	private bool _pendingSpace;
	private uint _pictureCount;

	private record Format(bool Bold, bool Italic, bool Underline, int? HalfPoints, string? Font);

	public async Task<IEnumerable<OpenXmlCompositeElement>> ParseAsync(string html, ParallelOptions parallelOptions)
	{
		IElement? body = new HtmlParser().ParseDocument(html).Body;
		_paragraphs.Clear();
		EndParagraph();

		if (body is not null)
		{
			await ConvertChildrenAsync(body, new Format(false, false, false, null, null), parallelOptions.CancellationToken);
		}

		return _paragraphs.ToList();
	}

	private async Task ConvertChildrenAsync(INode node, Format format, CancellationToken ct)
	{
		foreach (INode child in node.ChildNodes)
		{
			if (child is IText text)
			{
				AddText(text.Data, format);
			}
			else if (child is IElement element)
			{
				await ConvertElementAsync(element, format, ct);
			}
		}
	}

	private async Task ConvertElementAsync(IElement element, Format format, CancellationToken ct)
	{
		switch (element.TagName)
		{
			case "BR":
				CurrentParagraph().Append(new Run(new Break()));
				_lineHasText = _pendingSpace = false;
				return;
			case "IMG":
				await AddPictureAsync(element, ct);
				return;
			case "B" or "STRONG":
				format = format with { Bold = true };
				break;
			case "I" or "EM":
				format = format with { Italic = true };
				break;
			case "U":
				format = format with { Underline = true };
				break;
		}

		format = ApplyStyle(element.GetAttribute("style"), format);
		// Only these tags end a paragraph here, and headings get no style. HtmlToOpenXml builds
		// Word tables, lists and heading styles, whereas this stub turns table cells and list
		// items into plain paragraphs.
		bool block = BlockTags.Contains(element.TagName);

		if (block)
		{
			EndParagraph();
		}

		await ConvertChildrenAsync(element, format, ct);

		if (block)
		{
			EndParagraph();
		}
	}

	private static Format ApplyStyle(string? style, Format format)
	{
		foreach (string[] pair in (style ?? string.Empty).Split(';').Select(declaration => declaration.Split(':', 2)).Where(pair => pair.Length == 2))
		{
			string value = pair[1].Trim().ToLowerInvariant();

			switch (pair[0].Trim().ToLowerInvariant())
			{
				case "font-weight":
					format = format with { Bold = value == "bold" };
					break;
				case "font-style":
					format = format with { Italic = value == "italic" };
					break;
				case "font-family":
					format = format with { Font = pair[1].Split(',')[0].Trim() };
					break;
				case "font-size":
					Match size = Regex.Match(value, @"^(\d*\.?\d+)(px|pt)$");
					if (size.Success)
					{
						double points = double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) * (size.Groups[2].Value == "px" ? 0.75 : 1);
						format = format with { HalfPoints = (int)Math.Round(points * 2) };
					}
					break;
			}
		}

		return format;
	}

	private void AddText(string text, Format format)
	{
		text = Regex.Replace(text, "[ \t\r\n\f\uFEFF]+", " ");
		bool leading = text.StartsWith(' ');
		bool trailing = text.EndsWith(' ');
		text = text.Trim(' ');

		if (text.Length == 0)
		{
			_pendingSpace |= leading;
			return;
		}

		OpenXmlElement?[] properties =
		[
			format.Font is null ? null : new RunFonts { Ascii = format.Font, HighAnsi = format.Font, ComplexScript = format.Font },
			format.Bold ? new Bold() : null,
			format.Italic ? new Italic() : null,
			format.HalfPoints is null ? null : new FontSize { Val = format.HalfPoints.ToString() },
			format.Underline ? new Underline { Val = UnderlineValues.Single } : null
		];

		text = (_pendingSpace || leading) && _lineHasText ? " " + text : text;
		CurrentParagraph().Append(new Run(new RunProperties(properties.OfType<OpenXmlElement>()), new Text(text)));
		_lineHasText = true;
		_pendingSpace = trailing;
	}

	private async Task AddPictureAsync(IElement img, CancellationToken ct)
	{
		if (webRequester is null || !Uri.TryCreate(img.GetAttribute("src"), UriKind.RelativeOrAbsolute, out Uri? uri)
			|| (uri.IsAbsoluteUri && !webRequester.SupportsProtocol(uri.Scheme)))
		{
			return;
		}

		Resource? resource = await webRequester.FetchAsync(uri, ct);
		if (resource is null || resource.StatusCode != HttpStatusCode.OK
			|| !resource.Headers.TryGetValue("Content-Type", out string? contentType)
			|| !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		ImagePart part = mainPart.AddImagePart(contentType.Split(';')[0].Trim());
		part.FeedData(resource.Content);
		long cx = PixelsAttribute(img, "width") * EmuPerPixel;
		long cy = PixelsAttribute(img, "height") * EmuPerPixel;
		uint id = ++_pictureCount;

		var picture = new PIC.Picture(
			new PIC.NonVisualPictureProperties(
				new PIC.NonVisualDrawingProperties { Id = id, Name = "Picture " + id },
				new PIC.NonVisualPictureDrawingProperties()),
			new PIC.BlipFill(new A.Blip { Embed = mainPart.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
			new PIC.ShapeProperties(
				new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
				new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }));

		var inline = new DW.Inline(
			new DW.Extent { Cx = cx, Cy = cy },
			new DW.DocProperties { Id = id, Name = "Picture " + id },
			new A.Graphic(new A.GraphicData(picture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }));

		CurrentParagraph().Append(new Run(new Drawing(inline)));
		_lineHasText = true;
	}

	private static long PixelsAttribute(IElement img, string name)
	{
		return int.TryParse(img.GetAttribute(name)?.Replace("px", string.Empty), out int pixels) && pixels > 0
			? pixels
			: DefaultPictureSize;
	}

	private Paragraph CurrentParagraph()
	{
		if (_paragraph is null)
		{
			_paragraph = new Paragraph();
			_paragraphs.Add(_paragraph);
		}

		return _paragraph;
	}

	private void EndParagraph()
	{
		_paragraph = null;
		_lineHasText = _pendingSpace = false;
	}
}
