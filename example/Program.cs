/*
 * Converts the file in the first argument to a .docx at the second. RTF becomes HTML, and other
 * text is treated as clipboard HTML, or as raw HTML when extraction gives null.
 */
using QuareFen.HtmlWordConversion;

if (args.Length < 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- INPUT OUTPUT.docx");
	return 1;
}

string input = Path.GetFullPath(args[0]);
string text = await File.ReadAllTextAsync(input);
string html = input.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)
	? RtfToHtmlConverter.ConvertRtfToHtml(text)
	: CfHtml.ExtractHtml(text) ?? text;

// The trailing separator makes relative picture sources resolve inside the input's folder and not
// beside it.
var webRequester = new WebRequester(new Uri(Path.GetDirectoryName(input) + Path.DirectorySeparatorChar));
await HtmlToDocxConverter.ConvertHtmlToDocx(html, args[1], webRequester, CancellationToken.None, HtmlToDocxConverter.ConvertOptions.AddAdditionalParBreak);
Console.WriteLine(Path.GetFullPath(args[1]));
return 0;
