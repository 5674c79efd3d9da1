/*
 * Extracts the HTML payload from clipboard-format text. It returns the span between the fragment
 * markers when both exist in order, otherwise everything from the first "<html", otherwise null.
 */
namespace QuareFen.HtmlWordConversion;

public static class CfHtml
{
	private const string FragmentStartMarker = "<!--StartFragment-->";
	private const string FragmentEndMarker = "<!--EndFragment-->";

	public static string? ExtractHtml(string cfHtml)
	{
		if (string.IsNullOrEmpty(cfHtml))
		{
			return null;
		}

		// Prefer the explicit fragment markers when present.
		int startMarker = cfHtml.IndexOf(FragmentStartMarker, StringComparison.OrdinalIgnoreCase);
		int endMarker = cfHtml.LastIndexOf(FragmentEndMarker, StringComparison.OrdinalIgnoreCase);

		if (startMarker >= 0 && endMarker >= 0)
		{
			startMarker += FragmentStartMarker.Length;

			// An end marker at or before the start marker's end yields no fragment, so the <html
			// fallback runs.
			if (endMarker > startMarker)
			{
				return cfHtml[startMarker..endMarker];
			}
		}

		// Fallback: locate the actual HTML payload.
		int htmlStart = cfHtml.IndexOf("<html", StringComparison.InvariantCultureIgnoreCase);
		if (htmlStart < 0)
		{
			return null;
		}

		return cfHtml[htmlStart..];
	}
}
