/*
 * This is a client for the connector REST API. Each public call joins the platform address to a
 * fixed path and posts through PostJson. PostJson flattens the parameter object's public
 * properties into a dictionary, adds the tokens, language code and client name, and sends the
 * dictionary as JSON. PostJson throws InvalidResponseException on a 404 or when RestSharp reports
 * an error. On a 401 it raises ClientNotSignedIn but still returns the response. The typed calls
 * copy the HTTP status onto their result, the state updates throw on any unsuccessful response,
 * and the fiscal call returns only the status.
 */
using log4net;
using Calmezo.Connector.RestSharpEx;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Params;
using Calmezo.Connector.ServerApi.V1.Result;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Calmezo.Connector.ServerApi.V1
{
    /// <summary>
    /// These event args carry a call's parameters and result, plus a Handled flag, and all three
    /// can be set by handlers.
    /// </summary>
    public class ApiCallingEventArgs<TParameters, TResult> : EventArgs
    {
        public ApiCallingEventArgs()
        {
        }

        public ApiCallingEventArgs(TParameters parameters)
        {
            Parameters = parameters;
        }

        public TParameters Parameters { get; set; }

        public TResult Result { get; set; }

        public bool Handled { get; set; }
    }

    public sealed class RestApiClient
    {
        /// <summary>
        /// Used in place of PlatformAddress when that is empty or whitespace.
        /// </summary>
        static readonly string DefaultPlatformAddress = "https://www.platform.example";
        static readonly string GetAllActiveURL = "/api/connector/v1/commands/getAllActive";
        static readonly string SignInURL = "/api/connector/v1/app/signIn";
        static readonly string UpdateCommandURL = "/api/connector/v1/commands/update";
        static readonly string UpdatePaymentStateURL = "/api/connector/v1/payments/updateState";
        static readonly string UpdatePreauthorizationStateURL = "/api/connector/v1/preauthorizations/updateState";
        static readonly string AddItalianFiscalPrinterRecordURL = "/api/connector/v1/fiscalRecords/addItalianFiscalPrinter";

        /// <summary>
        /// Raised from PostJson on a 401, before the response is returned to the calling method.
        /// </summary>
        public event EventHandler ClientNotSignedIn;

        public string PlatformAddress { get; }
        public string ClientToken { get; }
        public string AccessToken { get; }

        /// <summary>
        /// The logger is looked up on each access instead of being kept in a field.
        /// </summary>
        public ILog Log => LogManager.GetLogger(GetType());

        public RestApiClient(string platformAddress, string clientToken, string accessToken)
        {
            PlatformAddress = platformAddress;
            ClientToken = clientToken;
            AccessToken = accessToken;
        }

        public GetAllActiveResult GetAllActive()
        {
            var response = PostJson<GetAllActiveResult>(GetURL(GetAllActiveURL), null);

            // Data is null when there is no body to deserialize, for example an empty 401 or 500
            // reply. A fresh result then still reports the failing status through StatusCode.
            GetAllActiveResult result = response.Data ?? new GetAllActiveResult();
            result.StatusCode = response.StatusCode;

            return result;
        }

        public SignInResult SignIn()
        {
            var response = PostJson<SignInResult>(GetURL(SignInURL), null);

            SignInResult result = response.Data ?? new SignInResult();
            result.StatusCode = response.StatusCode;

            return result;
        }

        public UpdateCommandResult UpdateCommand(UpdateCommandParameters parameters)
        {
            // This is the only call that rejects null parameters; the others let PostJson
            // substitute an empty object.
            Check.ThrowIfArgIsNull(parameters, nameof(parameters));

            var response = PostJson<UpdateCommandResult>(GetURL(UpdateCommandURL), parameters);

            UpdateCommandResult result = response.Data ?? new UpdateCommandResult();
            result.StatusCode = response.StatusCode;

            return result;
        }

        public void UpdatePaymentState(UpdatePaymentStateParameters parameters)
        {
            // The object target means the body is never inspected; only IsSuccessful decides.
            // IsSuccessful is false for non-2xx statuses and for failed transfers.
            var response = PostJson<object>(GetURL(UpdatePaymentStateURL), parameters);

            if(!response.IsSuccessful)
            {
                throw new InvalidResponseException($"Payment state update failed ({response.StatusCode}).");
            }
        }

        public void UpdatePreauthorizationState(UpdatePreauthorizationStateParameters parameters)
        {
            var response = PostJson<object>(GetURL(UpdatePreauthorizationStateURL), parameters);

            if(!response.IsSuccessful)
            {
                throw new InvalidResponseException($"Preauthorization state update failed ({response.StatusCode}).");
            }
        }

        public HttpStatusCode AddItalianFiscalPrinterRecord(AddItalianFiscalPrinterRecordParameters parameters)
        {
            // Unlike the other calls, the result body is dropped, so a 401 reaches the caller only
            // as a returned value after ClientNotSignedIn fires.
            var response = PostJson<ResultBase>(GetURL(AddItalianFiscalPrinterRecordURL), parameters);

            return response.StatusCode;
        }

        #region Helpers
        string GetNormalizedPlatformAddress()
        {
            var address = PlatformAddress;

            if(address.IsEmptyOrWhitespace())
            {
                address = DefaultPlatformAddress;
            }

            return address.IfDefined(r => r.Trimmed().RemoveTrailingChars('/'));
        }

        /// <summary>
        /// Builds a new RestClient for each request and routes application/json responses through
        /// the JSON.NET based deserializer.
        /// </summary>
        IRestClient CreateJsonRestClient(string url)
        {
            var jsonDeserializer = new RestSharpJsonNetSerializer();

            RestClient client = new RestClient(url);
            client.AddHandler("application/json", jsonDeserializer);

            return client;
        }

        string GetURL(string tail)
        {
            return GetNormalizedPlatformAddress() + tail;
        }

        void OnClientNotSignedIn(EventArgs args)
        {
            ClientNotSignedIn.Raise(this, args);
        }

        IRestResponse<T> PostJson<T>(string url, object parameters) where T : new()
        {
            // A null parameter object becomes an empty object, so the body then holds only the
            // four fields added below.
            var actualParams = (parameters ?? new object());

            // Public properties are copied one level deep. For example,
            // UpdatePaymentStateParameters gives the keys PaymentId, State, ReceiptData,
            // PaymentGatewayId and CreditCard, and CreditCard is later serialized as a nested
            // object.
            Dictionary<string, object> dict = actualParams.GetType()
                                                    .GetProperties()
                                                    .ToDictionary(p => p.Name, p => p.GetValue(actualParams));

            // These keys are set after the copy through the indexer. They overwrite any same-named
            // property of the parameters instead of throwing, as Add would on a duplicate key.
            dict["AccessToken"] = AccessToken;
            dict["ClientToken"] = ClientToken;
            dict["LanguageCode"] = Languages.English.Code;
            // The server sees this client name together with the manual version string.
            dict["Client"] = $"Calmezo Connector {AssemblyVersionConstants.ManualVersion}";

            var client = CreateJsonRestClient(url);

            var request = new RestRequest(Method.POST)
            {
                JsonSerializer = new RestSharpJsonNetSerializer(),
                RequestFormat = DataFormat.Json
            };

            request.AddBody(dict);

            // Execute does not throw on HTTP errors. Failures show up in StatusCode and
            // ErrorException, which the checks below inspect in order.
            IRestResponse<T> response = client.Execute<T>(request);

            // A 404 throws at once, before the 401 and error checks run.
            if(response.StatusCode.SafeEquals(HttpStatusCode.NotFound))
            {
                throw new InvalidResponseException("Url not found (" + url + ").");
            }

            // A 401 only raises the event and logs a warning. It does not throw here, so the
            // response is returned unless ErrorException is also set.
            if(response.StatusCode.SafeEquals(HttpStatusCode.Unauthorized))
            {
                OnClientNotSignedIn(EventArgs.Empty);
                Log.LogWarning("Unauthorized.", new { response.StatusCode, response.Content });
            }

            // ErrorException is set when the transfer or the deserialization fails. The status,
            // content type and body are packed into a ResponseInfo and attached to the thrown
            // exception.
            if(response.ErrorException != null)
            {
                var exception = response.ErrorException;

                var responseInfo = new ResponseInfo
                {
                    StatusCode = (int)response.StatusCode,
                    ContentType = response.ContentType,
                    Content = response.Content
                };

                throw new InvalidResponseException(exception.Message, responseInfo, exception);
            }

            return response;
        }
        #endregion
    }
}
