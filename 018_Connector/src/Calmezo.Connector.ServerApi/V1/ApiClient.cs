/*
 * Wraps three JSON POST calls to a platform connector API: fetching active commands, signing in,
 * and updating a command. Each public call checks its argument, appends a fixed path to the
 * normalized platform address, and sends the request through PostJson. It then copies the HTTP
 * status onto the deserialized result. A 401 response raises ClientNotSignedIn. A transport or
 * parse error is wrapped in InvalidResponseException, tagged with a severity and a fingerprint,
 * and thrown. SignIn first raises BeforeSignIn, and a subscriber can answer the call there without
 * any request being sent.
 */
using System;
using System.Net;
using System.Xml;
using Calmezo.Connector.RestSharpEx;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace Calmezo.Connector.ServerApi.V1
{
	public sealed class ApiClient
	{
		private const string DefaultPlatformAddress = "https://playground.platform.example";
		private const string GetAllActiveURL = "/api/connector/v1/commands/getAllActive";
		private const string SignInURL = "/api/connector/v1/app/signIn";
		private const string UpdateCommandURL = "/api/connector/v1/commands/update";


		public string PlatformAddress { get; set; }

		public event EventHandler<ApiCallingEventArgs<SignInParameters, SignInResult>> BeforeSignIn;
		public event EventHandler ClientNotSignedIn;

		public GetAllActiveResult GetAllActive(GetAllActiveParameters parameters)
		{
			Check.ThrowIfArgIsNull(parameters, "parameters");

			IRestResponse<GetAllActiveResult> response = PostJson<GetAllActiveResult>(GetURL(GetAllActiveURL), parameters);
			GetAllActiveResult result = response.Data;
			result.StatusCode = response.StatusCode;
			return result;
		}

		public SignInResult SignIn(SignInParameters parameters)
		{
			Check.ThrowIfArgIsNull(parameters, "parameters");

			var eventArgs = new ApiCallingEventArgs<SignInParameters, SignInResult>(parameters);
			OnBeforeSignIn(eventArgs);
			// When a subscriber sets Handled, its Result is returned as is: no request is sent and
			// StatusCode is not set here.
			if (eventArgs.Handled)
				return eventArgs.Result;


			IRestResponse<SignInResult> response = PostJson<SignInResult>(GetURL(SignInURL), parameters);
			var result = response.Data;
			result.StatusCode = response.StatusCode;
			return result;
		}

		public UpdateCommandResult UpdateCommand(UpdateCommandParameters parameters)
		{
			Check.ThrowIfArgIsNull(parameters, "parameters");

			IRestResponse<UpdateCommandResult> response = PostJson<UpdateCommandResult>(GetURL(UpdateCommandURL), parameters);
			UpdateCommandResult result = response.Data;
			result.StatusCode = response.StatusCode;
			return result;
		}


		private string GetNormalizedPlatformAddress()
		{
			string address = PlatformAddress;
			if (String.IsNullOrWhiteSpace(address))
				address = DefaultPlatformAddress;

			if (Check.IsNotNull(address))
				address = address.Trimmed().RemoveTrailingChars('/');

			return address;
		}

		private IRestClient CreateJsonRestClient(string url)
		{
			var serializer = new RestSharpJsonNetSerializer();

			var client = new RestClient(url);
			client.AddHandler("application/json", serializer);
			return client;
		}

		private string GetURL(string tail)
		{
			// This local hides the property, and the property itself is left unchanged.
			string PlatformAddress = GetNormalizedPlatformAddress();
			return PlatformAddress + tail;
		}

		private void OnBeforeSignIn(ApiCallingEventArgs<SignInParameters, SignInResult> args)
		{
			BeforeSignIn.Raise(this, args);
		}

		private void OnClientNotSignedIn(EventArgs args)
		{
			ClientNotSignedIn.Raise(this, args);
		}

		/// <summary>
		/// T needs a parameterless constructor for RestSharp deserialization. A new client is built
		/// for each call with the full URL as its base, so the request carries no resource path.
		/// </summary>
		private IRestResponse<T> PostJson<T>(string url, object parameters)
				  where T : new()
		{
			IRestClient client = CreateJsonRestClient(url);
			RestRequest request = new RestRequest(Method.POST)
			{
				JsonSerializer = new RestSharpJsonNetSerializer(),
				RequestFormat = DataFormat.Json
			};
			request.AddBody(parameters);
			var response = client.Execute<T>(request);
			// Raised on 401 whether or not an error exception was recorded; if there is none, the
			// response is still returned to the caller.
			if (response.StatusCode == HttpStatusCode.Unauthorized)
			{
				OnClientNotSignedIn(EventArgs.Empty);
			}

			// Runs only when RestSharp recorded an exception. It keeps the status, content type
			// and body, with the original exception as the inner exception.
			response.ErrorException.ForNotNull(exc =>
			{
				var info = new InvalidResponseException.ResponseInfo
				{
					StatusCode = (int)response.StatusCode,
					ContentType = response.ContentType,
					Content = response.Content
				};
				var newException = new InvalidResponseException(exc.Message, info, exc);

				(exc as WebException).ForNotNull(webExc =>
				{
					// Every web-exception status gets Warning severity. Timeout, keep-alive and
					// name-resolution failures each get their own fingerprint, and any other
					// status shares one.
					switch (webExc.Status)
					{
						case WebExceptionStatus.Timeout:
							{
								newException
									.Warning()
									.Fingerprint("{D4415D6B-D839-42F6-A43D-62C2DBACC6BC}");
								break;
							}
						case WebExceptionStatus.KeepAliveFailure:
							{
								newException
									.Warning()
									.Fingerprint("{A7D6E093-D0E6-4B0A-8334-A8C57372267A}");
								break;
							}
						case WebExceptionStatus.NameResolutionFailure:
							{
								newException
									.Warning()
									.Fingerprint("{3922EFA6-FDE8-40D8-A866-5CCC65FF2C6E}");
								break;
							}
						default:
							{
								newException
									.Warning()
									.Fingerprint("{4A82D225-A859-4711-9590-FB97280D8960}");
								break;
							}
					}
				});

				(exc as XmlException).ForNotNull(xmlExc =>
				{
					//treat api sometimes returning invalid xml when its internal error happens (and status is 5xx)
					if (info.StatusCode >= 500 && info.StatusCode < 600)
					{
						// For other status codes an XML error keeps the exception's default
						// severity and gets no fingerprint.
						newException
							.SetSeverity(ExceptionSeverity.Error)
							.Fingerprint("{54F98A6D-D821-46C6-956D-4F3ED81C492B}");
					}
				});

				// The throw leaves PostJson, so callers never receive a response that carries an
				// ErrorException.
				throw newException;
			});

			return response;
		}
	}
}
