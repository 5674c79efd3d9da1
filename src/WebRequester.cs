/*
 * Implements the HtmlToOpenXml resource fetcher over one HttpClient, resolving relative URIs
 * against an optional base address. Absolute file URIs are read from disk, with a content type
 * taken from the extension. Other URIs go through an HTTP GET whose body and headers are copied
 * into a Resource. Failures return null rather than throwing.
 */
using System.Net;
using HtmlToOpenXml.IO;

namespace QuareFen.HtmlWordConversion;

public class WebRequester : IWebRequest
{
	private readonly HttpClient _httpClient;

	public WebRequester(Uri? baseAddress = null)
	{
		_httpClient = new HttpClient();
		// The 30-second limit applies to every request; on expiry the client throws
		// TaskCanceledException, which FetchAsync turns into null.
		_httpClient.Timeout = TimeSpan.FromSeconds(30);
		_httpClient.DefaultRequestHeaders.Add("User-Agent", "DraraTor/1.0");
		
		if (baseAddress is not null)
		{
			_httpClient.BaseAddress = baseAddress;
		}
	}

	public bool SupportsProtocol(string protocol)
	{
		return protocol.Equals("http", StringComparison.OrdinalIgnoreCase) ||
		       protocol.Equals("https", StringComparison.OrdinalIgnoreCase) ||
		       protocol.Equals("file", StringComparison.OrdinalIgnoreCase);
	}

	public async Task<Resource?> FetchAsync(Uri uri, CancellationToken cancellationToken)
	{
		try
		{
			Uri requestUri = uri;

			// A relative URI with no base address is passed on unchanged and ends in the
			// InvalidOperationException handler.
			if (!uri.IsAbsoluteUri && _httpClient.BaseAddress is not null)
			{
				requestUri = new Uri(_httpClient.BaseAddress, uri);
			}

			if (requestUri.IsAbsoluteUri && requestUri.IsFile)
			{
				return await FetchLocalFileAsync(requestUri, cancellationToken);
			}

			using HttpResponseMessage response = await _httpClient.GetAsync(
				requestUri,
				cancellationToken);

			// The status code is not checked, so an error response still yields a Resource
			// carrying that status and body.
			byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken);

			var resource = new Resource
			{
				StatusCode = response.StatusCode,
				Content = new MemoryStream(content)
			};

			foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
			{
				resource.Headers[header.Key] = string.Join(", ", header.Value);
			}

			// Content headers are copied after response headers, so a name present in both keeps
			// the content header's value; multiple values are joined with commas.
			foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
			{
				resource.Headers[header.Key] = string.Join(", ", header.Value);
			}

			return resource;
		}
		catch (HttpRequestException)
		{
			return null;
		}
		catch (TaskCanceledException)
		{
			return null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
		catch (InvalidOperationException)
		{
			// A relative URI with no base address cannot be fetched.
			return null;
		}
	}

	private async Task<Resource?> FetchLocalFileAsync(Uri fileUri, CancellationToken cancellationToken)
	{
		try
		{
			string localPath = fileUri.LocalPath;

			if (!File.Exists(localPath))
			{
				return null;
			}

			byte[] content = await File.ReadAllBytesAsync(localPath, cancellationToken);

			var resource = new Resource
			{
				StatusCode = HttpStatusCode.OK,
				Content = new MemoryStream(content)
			};

			// The extension is lowercased, so .PNG and .png map alike; unknown extensions fall
			// back to application/octet-stream.
			string? extension = Path.GetExtension(localPath).ToLowerInvariant();
			string contentType = extension switch
			{
				".jpg" or ".jpeg" => "image/jpeg",
				".png" => "image/png",
				".gif" => "image/gif",
				".bmp" => "image/bmp",
				".svg" => "image/svg+xml",
				".webp" => "image/webp",
				_ => "application/octet-stream"
			};

			resource.Headers["Content-Type"] = contentType;
			resource.Headers["Content-Length"] = content.Length.ToString();

			return resource;
		}
		catch
		{
			return null;
		}
	}
}
