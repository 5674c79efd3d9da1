/*
 * Builds a new .docx file from an HTML string. The HTML first passes through ordered regex
 * rewrites of the raw text. HtmlToOpenXml then parses it into elements, which are appended to a
 * fresh body with their text marked space-preserving. An empty closing paragraph is added only
 * when requested and block tags are present.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlToOpenXml;
using HtmlToOpenXml.IO;

namespace QuareFen.HtmlWordConversion;

public static class HtmlToDocxConverter
{
	/// <summary>
	/// A case-insensitive substring test, so any tag merely starting with one of these prefixes
	/// also counts.
	/// </summary>
	private static bool ContainsParagraphElements(string htmlContent)
	{
		string[] paragraphTags =
		[
			"<p", "<div", "<h1", "<h2", "<h3", "<h4", "<h5", "<h6",
			"<ul", "<ol", "<li", "<table",
			"<blockquote", "<pre"
		];

		return paragraphTags.Any(tag =>
			htmlContent.Contains(tag, StringComparison.OrdinalIgnoreCase));
	}

	public static Task ConvertHtmlToDocx(
		string htmlContent,
		string docxOutputPath,
		CancellationToken ct,
		ConvertOptions options)
		=> ConvertHtmlToDocx(htmlContent, docxOutputPath, null, ct, options);

	public static async Task ConvertHtmlToDocx(
		string htmlContent,
		string docxOutputPath,
		IWebRequest? webRequester,
		CancellationToken ct,
		ConvertOptions options)
	{
		ct.ThrowIfCancellationRequested();

		using WordprocessingDocument package = WordprocessingDocument.Create(
			docxOutputPath,
			WordprocessingDocumentType.Document);

		ct.ThrowIfCancellationRequested();

		htmlContent = RemoveQuotesFromFontFamily(htmlContent);
		htmlContent = NormalizeSemiboldFontWeights(htmlContent);
		htmlContent = ConvertRemFontSizesToPixels(htmlContent);
		htmlContent = RemoveAppleInterchangeNewline(htmlContent);
		htmlContent = RemoveHtmlComments(htmlContent);
		htmlContent = RemoveBodyStyleElements(htmlContent);
		// Added after every regex pass; PrependByteOrderMark keeps exactly one leading BOM.
		htmlContent = PrependByteOrderMark(htmlContent);

		var mainPart = package.AddMainDocumentPart();
		mainPart.Document = new Document();

		Body body = mainPart.Document.AppendChild(new Body());

		HtmlConverter converter = webRequester is not null
			? new HtmlConverter(mainPart, webRequester)
			: new HtmlConverter(mainPart);

		ct.ThrowIfCancellationRequested();

		var parallelOptions = new ParallelOptions
		{
			MaxDegreeOfParallelism = 1,
			CancellationToken = ct
		};

		IEnumerable<OpenXmlCompositeElement> newContent =
			await converter.ParseAsync(htmlContent, parallelOptions);

		foreach (OpenXmlCompositeElement content in newContent)
		{
			// Preserving space stops Word from collapsing leading and trailing spaces in runs.
			SetSpacePreserve(content);
			body.Append(content);
			ct.ThrowIfCancellationRequested();
		}

		// Tested on the rewritten HTML, so tags that appeared only inside comments are ignored.
		if (options.HasFlag(ConvertOptions.AddAdditionalParBreak) && ContainsParagraphElements(htmlContent))
		{
			body.Append(new Paragraph());
		}

		mainPart.Document.Save();
	}

	private static void SetSpacePreserve(OpenXmlElement element)
	{
		foreach (Text text in element.Descendants<Text>())
		{
			text.Space = SpaceProcessingModeValues.Preserve;
		}
	}

	private static string NormalizeSemiboldFontWeights(string html)
	{
		// Example: font-weight:600 or font-weight : 900 becomes font-weight:bold inside style
		// attributes, while 500 and 650 stay.
		return ReplaceInStyleAttributes(html, css =>
			Regex.Replace(
				css,
				@"font-weight\s*:\s*[6-9]00\b",
				"font-weight:bold",
				RegexOptions.IgnoreCase));
	}

	/// <summary>Converts <c>rem</c> units in inline <c>font-size</c> styles to <c>px</c>.</summary>
	private static string ConvertRemFontSizesToPixels(string html)
	{
		// Example: font-size: 0.875rem becomes font-size:14px, and 1.3333rem gives 21.33px through
		// the 0.## format.
		const double remToPx = 16.0;

		return ReplaceInStyleAttributes(html, css =>
			Regex.Replace(
				css,
				@"font-size\s*:\s*(\d*\.?\d+)\s*rem\b",
				m => "font-size:" + (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * remToPx).ToString("0.##", CultureInfo.InvariantCulture) + "px",
				RegexOptions.IgnoreCase));
	}

	private static string ReplaceInStyleAttributes(string html, Func<string, string> rewrite)
	{
		// Captures only a quoted style attribute's value, in double or single quotes. The
		// lookbehind rejects a preceding letter, digit, underscore or hyphen, so data-style is
		// skipped.
		var styleAttrValue = new Regex(
			@"(?<=(?<![-\w])style\s*=\s*"")[^""]*(?="")|(?<=(?<![-\w])style\s*=\s*')[^']*(?=')",
			RegexOptions.IgnoreCase);

		return styleAttrValue.Replace(html, m => rewrite(m.Value));
	}

	private static string RemoveQuotesFromFontFamily(string html)
	{
		// Runs over the whole text, not just style attributes. font-family:&quot;My Font&quot;,
		// Serif becomes font-family:My Font, Serif, unwrapping only the first quoted name.
		var fontFamilyRegex = new Regex(
			@"font-family\s*:\s*&quot;([^&]+)&quot;",
			RegexOptions.IgnoreCase);

		return fontFamilyRegex.Replace(html, "font-family:$1");
	}

	private static string RemoveBodyStyleElements(string html)
	{
		// Style blocks before the first <body tag are kept; each one from there on is removed.
		Match bodyMatch = Regex.Match(html, @"<body\b", RegexOptions.IgnoreCase);

		if (!bodyMatch.Success)
		{
			return html;
		}

		string beforeBody = html[..bodyMatch.Index];
		string afterBody = html[bodyMatch.Index..];

		string sanitized = Regex.Replace(
			afterBody,
			@"<style\b[^>]*>.*?</style>",
			string.Empty,
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		return beforeBody + sanitized;
	}

	private static string PrependByteOrderMark(string html)
	{
		const char bom = '\uFEFF';

		return bom + html.TrimStart(bom);
	}

	private static string RemoveHtmlComments(string html)
	{
		// Lazy and single-line: each comment ends at its first --> even across line breaks.
		return Regex.Replace(
			html,
			@"<!--.*?-->",
			string.Empty,
			RegexOptions.Singleline);
	}

	private static string RemoveAppleInterchangeNewline(string html)
	{
		// Only the matching opening or self-closing tag and the whitespace after it go; an
		// enclosing element's closing tag stays.
		return Regex.Replace(
			html,
			@"<[^>]*\bclass\s*=\s*[""'][^""']*\bApple-interchange-newline\b[^""']*[""'][^>]*/?>\s*",
			string.Empty,
			RegexOptions.IgnoreCase);
	}

	public enum ConvertOptions
	{
		None = 0,
		AddAdditionalParBreak = 1
	}
}
