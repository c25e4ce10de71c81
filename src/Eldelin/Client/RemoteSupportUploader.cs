using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Base;

namespace Eldelin.Client
{
	// Uploads one support file under a name to the URL a push command gives. Start opens the upload
	// (POST <url>, form field name), so that a refused URL fails before the file is made; Finish sends the file
	// (PUT <url>?name=<name>). A failed exchange throws.
	public sealed class RemoteSupportUploader
	{
		private readonly string _name;
		private readonly string _url;

		public RemoteSupportUploader(string name, string url)
		{
			_name = name;
			_url = url;
		}

		public async Task Start()
		{
			// The body is the form "name=<escaped name>". A timeout or a missing response comes
			// back from EasyHttp as status 998 or 999, so it throws here too.
			_Check(await EasyHttp.PostAsync(new EasyHttp.Params { Url = _url, Content = EasyHttp.ContentFromPostForm("name", _name) }));
		}

		public async Task Finish(Stream file)
		{
			// The file is sent from its current position. Content-Length is set only when it can
			// seek. The stream is not disposed here.
			_Check(await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Put, new EasyHttp.Params
			{
				Url = _url,
				UrlQueryString = new Dictionary<string, string> { { "name", _name } },
				Content = EasyHttp.ContentFromStream(file, "application/zip"),
			}));
		}

		private void _Check(HttpResult r)
		{
			if (!r.IsSuccess)
				throw new IOException(string.Format("[supportupload] {0} to {1}: HTTP {2} {3}", _name, _url, r.StatusCode, r.Text));
		}
	}
}
