// Stand-in for the common plug-in library's REST client, over RestSharp.
using System.Collections.Generic;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider
{
	public interface IGenoaRestProvider
	{
		IRestResponse ExecuteRequest<T>(string api, Dictionary<string, string> headers, Method method, Dictionary<string, string> parameters, ref string body);
	}

	/// <summary>
	/// Sends a JSON body to a URL and hands the answer's content back in the body.
	/// </summary>
	public sealed class GenoaRestProvider : IGenoaRestProvider
	{
		private readonly ILog _log;

		public GenoaRestProvider(IAgent agent, ILog log)
		{
			_log = log;
		}

		public IRestResponse ExecuteRequest<T>(string api, Dictionary<string, string> headers, Method method, Dictionary<string, string> parameters, ref string body)
		{
			const string methodName = nameof(ExecuteRequest);
			RestRequest request = new RestRequest(method);
			foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
			{
				request.AddHeader(header.Key, header.Value);
			}
			foreach (KeyValuePair<string, string> parameter in parameters ?? new Dictionary<string, string>())
			{
				request.AddQueryParameter(parameter.Key, parameter.Value);
			}
			if (body != null)
			{
				request.AddParameter("application/json", body, ParameterType.RequestBody);
			}
			IRestResponse response = new RestClient(api).Execute(request);
			_log?.Debug($"{methodName}: {method} {api} answered {(int)response.StatusCode} {response.ErrorMessage}");
			body = response.Content;
			return response;
		}
	}
}
