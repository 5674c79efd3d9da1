using RtfPipe;
using System.Text;

namespace QuareFen.HtmlWordConversion;

public static class RtfToHtmlConverter
{
    /// <summary>
    /// This runs once before the first conversion, so the code pages exist in time.
    /// </summary>
    static RtfToHtmlConverter()
    {
        // RtfPipe requires Windows-1252 and other code pages; .NET Core needs this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string ConvertRtfToHtml(string rtfText)
    {
        return Rtf.ToHtml(rtfText);
    }

}
