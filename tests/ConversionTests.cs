/*
 * End-to-end checks of clipboard extraction, RTF conversion and HTML-to-docx conversion. Each docx
 * test goes through ConvertAsync, which writes a temporary file and reads back a detached copy of
 * its body along with the content types of its image parts. The picture test starts a one-shot
 * HTTP listener alongside a temporary folder, so file and HTTP sources are served in the same run.
 */
using System.Net;
using System.Net.Sockets;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using static QuareFen.HtmlWordConversion.HtmlToDocxConverter;

namespace QuareFen.HtmlWordConversion.Tests;

public class ConversionTests
{
	/// <summary>
	/// The same bytes are used as picture content for both the file source and the HTTP source.
	/// </summary>
	private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47];

	[Fact]
	public void ExtractHtmlTakesFragmentElseHtmlElseNull()
	{
		// Any text made only of the header yields null, just as empty input does, so callers fall
		// back to the raw text.
		const string header = "Version:0.9\r\nStartHTML:0000000097\r\nEndHTML:0000000170\r\n";
		Assert.Equal("<b>Hi</b>", CfHtml.ExtractHtml(header + "<html><body><!--StartFragment--><b>Hi</b><!--EndFragment--></body></html>"));
		Assert.Equal("<html><body>x</body></html>", CfHtml.ExtractHtml(header + "<html><body>x</body></html>"));
		Assert.Null(CfHtml.ExtractHtml(""));
		Assert.Null(CfHtml.ExtractHtml(header));
	}

	[Fact]
	public void ConvertRtfToHtmlKeepsBoldAndCodePageLetters()
	{
		// The \'e9 escape must be read through code page 1252 for the café assertion to hold.
		string html = RtfToHtmlConverter.ConvertRtfToHtml(@"{\rtf1\ansi\ansicpg1252 plain \b bold\b0  caf\'e9\par}");
		Assert.Contains("<strong>bold</strong>", html);
		Assert.Contains("café", html);
	}

	[Fact]
	public async Task ConvertHtmlToDocxCleansHtmlAndFormatsRuns()
	{
		(Body body, _) = await ConvertAsync(
			"<html><body><!-- note --><style>p {}</style><p><span style=\"font-weight:600; font-size:1.5rem; font-family:&quot;Segoe UI&quot;\">Hello</span><br class=\"Apple-interchange-newline\"></p></body></html>",
			ConvertOptions.None);

		// A single run means the comment, the style element and the Apple newline br all left no
		// output. A br that reached the converter would add its own break run.
		Run run = Assert.Single(body.Descendants<Run>());
		Assert.Equal("Hello", run.InnerText);
		Assert.NotNull(run.RunProperties!.Bold);
		// FontSize is in half-points, so 36 means 18 pt, which is 1.5rem at a 16px root (24px
		// times 0.75).
		Assert.Equal("36", run.RunProperties.FontSize!.Val);
		Assert.Equal("Segoe UI", run.RunProperties.RunFonts!.Ascii);
	}

	[Fact]
	public async Task AdditionalParBreakOnlyFollowsBlockElements()
	{
		(Body blocks, _) = await ConvertAsync("<p>a</p>", ConvertOptions.AddAdditionalParBreak);
		Assert.Equal(2, blocks.Elements<Paragraph>().Count());
		// The extra break is an empty paragraph placed after the block paragraph.
		Assert.False(blocks.Elements<Paragraph>().Last().HasChildren);

		(Body inline, _) = await ConvertAsync("<!-- <p> --><b>a</b>", ConvertOptions.AddAdditionalParBreak);
		// The p inside the HTML comment must not count as a block, so no extra paragraph follows
		// the inline bold text.
		Assert.Single(inline.Elements<Paragraph>());
	}

	[Fact]
	public async Task CancelledConversionThrows()
	{
		// ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(
			() => ConvertAsync("<p>a</p>", ConvertOptions.None, null, new CancellationToken(true)));
	}

	[Fact]
	public async Task WebRequesterBringsFileAndHttpPicturesAndSkipsMissingOnes()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		await File.WriteAllBytesAsync(Path.Combine(folder, "p.png"), Png);

		// Binding to port 0 lets the OS pick a free port, and the probe is then stopped so the
		// HttpListener can take that port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();

		using var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		// The handler answers exactly one request, which is enough for the single http image in
		// the markup.
		_ = Task.Run(async () =>
		{
			HttpListenerContext context = await listener.GetContextAsync();
			context.Response.ContentType = "image/png";
			await context.Response.OutputStream.WriteAsync(Png);
			context.Response.Close();
		});

		(Body body, string[] imageTypes) = await ConvertAsync(
			$"<p><img src=\"p.png\"><img src=\"http://127.0.0.1:{port}/q.png\"><img src=\"missing.png\">text</p>",
			ConvertOptions.None,
			new WebRequester(new Uri(folder + "/")));

		// The file picture and the HTTP picture each add a part. missing.png adds neither a part
		// nor a drawing and leaves the text intact.
		Assert.Equal(["image/png", "image/png"], imageTypes);
		Assert.Equal(2, body.Descendants<Drawing>().Count());
		Assert.Equal("text", body.InnerText);

		(body, _) = await ConvertAsync("<p><img src=\"p.png\">text</p>", ConvertOptions.None, new WebRequester());
		Assert.Equal("text", body.InnerText);
	}

	private static async Task<(Body Body, string[] ImageTypes)> ConvertAsync(
		string html,
		ConvertOptions options,
		WebRequester? webRequester = null,
		CancellationToken ct = default)
	{
		// A fresh GUID name keeps parallel tests from overwriting each other's output.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
		await (webRequester is null
			? ConvertHtmlToDocx(html, path, ct, options)
			: ConvertHtmlToDocx(html, path, webRequester, ct, options));

		using WordprocessingDocument document = WordprocessingDocument.Open(path, false);
		MainDocumentPart part = document.MainDocumentPart!;
		// The body is cloned because the document is disposed when this method returns.
		return ((Body)part.Document!.Body!.CloneNode(true), part.ImageParts.Select(image => image.ContentType).ToArray());
	}
}
