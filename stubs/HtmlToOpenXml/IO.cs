// Stands in for the HtmlToOpenXml library, which is not served here: IWebRequest and Resource.
using System.Net;

namespace HtmlToOpenXml.IO;

public interface IWebRequest
{
	bool SupportsProtocol(string protocol);

	Task<Resource?> FetchAsync(Uri uri, CancellationToken cancellationToken);
}

public class Resource
{
	public HttpStatusCode StatusCode { get; set; }

	public Stream Content { get; set; } = Stream.Null;

	public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
}
