/*
 * Builds Rollbar item messages and posts them as JSON over REST. Static Default* properties hold
 * process-wide settings and are filled by InitDefaultNotifier and InitDefaultPerson. Each Get*
 * method returns the instance property, or the matching static default when that property is empty
 * or null. SendMessage clones the notifier and person, fills a RollbarMessage, lets the caller
 * edit it, then serializes and POSTs it synchronously. Call InitDefaultNotifier before sending
 * unless the token and environment are set some other way; until then they stay null.
 */
using Calmezo.Connector.RestSharpEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Linq;
using System.Reflection;

namespace Calmezo.Connector.RestRollbar
{
	public class RestRollbarClient
	{
		public static string DefaultUrl { get; set; } = "https://api.rollbar.com/api/1/item/";
		public static string DefaultAccessToken { get; set; }
		public static string DefaultEnvironment { get; set; }
		public static RollbarMessageDataNotifier DefaultNotifier { get; set; }
		public static RollbarMessageDataPerson DefaultPerson { get; set; }

		/// <summary>
		/// Per-instance overrides; when one of these is unset, the Get* methods use the static
		/// default instead.
		/// </summary>
		public string Url { get; set; }
		public string AccessToken { get; set; }
		public string Environment { get; set; }
		public RollbarMessageDataNotifier Notifier { get; set; }
		public RollbarMessageDataPerson Person { get; set; }

		public static void InitDefaultNotifier(string accessToken)
		{
			RestRollbarClient.InitDefaultNotifier(accessToken, null);
		}

		/// <summary>
		/// When no assembly is passed, the entry assembly is used, and that may itself be null.
		/// </summary>
		public static void InitDefaultNotifier(string accessToken, Assembly mainAssembly)
		{
			if (Check.IsNull(mainAssembly))
			{
				mainAssembly = Assembly.GetEntryAssembly();
			}
			RestRollbarClient.DefaultAccessToken = accessToken;
			var env = "";
			if (mainAssembly == null)
			{
				// With no assembly there is no notifier to describe, so the notifier is cleared
				// and the environment is development.
				RestRollbarClient.DefaultNotifier = null;
				env = "development";
			}
			else
			{
				// Prefers AssemblyVersionAttribute and falls back to AssemblyFileVersionAttribute;
				// if neither is present, version stays null.
				var version = mainAssembly.GetCustomAttributes(false).OfType<AssemblyVersionAttribute>().Select(x => x.Version).FirstOrDefault();
				if (version.IsEmptyOrWhitespace())
				{
					version = mainAssembly.GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().Select(x => x.Version).FirstOrDefault();
				}
				RestRollbarClient.DefaultNotifier = new RollbarMessageDataNotifier()
				{
					Name = mainAssembly.GetName().Name,
					Version = version
				};
				Version.TryParse(version, out var parsedVersion);
				var revision = parsedVersion.IfDefined(v => v.Revision);
				if (revision > 0)
				{
					env = "production";
				}
				else
				{
					env = "development";
				}
			}
			RestRollbarClient.DefaultEnvironment = env;
		}

		public static void InitDefaultPerson(string id, string username)
		{
			RestRollbarClient.InitDefaultPerson(p =>
			{
				p.Id = id;
				p.Username = username;
			});
		}

		/// <summary>
		/// Always stores a new object, so values from an earlier call are never merged in.
		/// </summary>
		public static void InitDefaultPerson(Action<RollbarMessageDataPerson> init)
		{
			var p = new RollbarMessageDataPerson();
			init.NCall(p);
			RestRollbarClient.DefaultPerson = p;
		}

		public string GetUrl()
		{
			return this.Url.OrIfEmpty(() => RestRollbarClient.DefaultUrl);
		}

		public string GetAccessToken()
		{
			return this.AccessToken.OrIfEmpty(() => RestRollbarClient.DefaultAccessToken);
		}

		public string GetEnvironment()
		{
			return this.Environment.OrIfEmpty(() => RestRollbarClient.DefaultEnvironment);
		}

		public RollbarMessageDataNotifier GetNotifier()
		{
			// Falls back only when Notifier is null; a set but empty notifier is used as is.
			return this.Notifier.IfDefined(n => n, () => RestRollbarClient.DefaultNotifier);
		}

		/// <summary>
		/// Copies into a new object so that edits made while sending never reach the shared
		/// DefaultNotifier; if there is no notifier, this returns an empty one with null Name and
		/// Version.
		/// </summary>
		public RollbarMessageDataNotifier GetClonedNotifier()
		{
			var clonedNotifier = new RollbarMessageDataNotifier();
			this.GetNotifier().IfDefined(n => n.CopyTo(clonedNotifier));
			return clonedNotifier;
		}

		public RollbarMessageDataPerson GetPerson()
		{
			return this.Person.IfDefined(n => n, () => RestRollbarClient.DefaultPerson);
		}

		/// <summary>
		/// Same cloning as the notifier, so setting Id to "-1" in SendMessage leaves DefaultPerson
		/// untouched.
		/// </summary>
		public RollbarMessageDataPerson GetClonedPerson()
		{
			var clonedPerson = new RollbarMessageDataPerson();
			this.GetPerson().IfDefined(p => p.CopyTo(clonedPerson));
			return clonedPerson;
		}

		public IRestResponse SendMessage(string message, string level, string fingerprint)
		{
			return this.SendMessage(message, level, fingerprint, null);
		}

		public IRestResponse SendMessage(string message, string level, string fingerprint, Action<RollbarMessage> editMessageAction)
		{
			var notifier = this.GetClonedNotifier();
			// Timestamp is whole UTC seconds since the Unix epoch, truncated to int. CodeVersion
			// is the notifier version, which is null when there is no notifier and is then left
			// out of the JSON.
			var msg = new RollbarMessage()
			{
				AccessToken = this.GetAccessToken(),
				Data = new RollbarMessageData()
				{
					Environment = this.GetEnvironment(),
					Timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
					CodeVersion = notifier.Version,
					Level = level,
					Fingerprint = fingerprint,
					Platform = System.Environment.OSVersion.ToString(),
					Framework = System.Environment.Version.ToString(),
					Notifier = notifier,
					Body = new RollbarMessageDataBody()
					{
						Message = new RollbarMessageDataBodyMessage()
						{
							Body = message
						}
					}
				}
			};
			// A person is attached only if Id, Username or Email has text. An empty Id becomes
			// "-1" because id is serialized even when null.
			this.GetClonedPerson().IfDefined(p =>
			{
				if (!p.IsEmpty())
				{
					if (p.Id.IsEmpty())
					{
						p.Id = "-1";
					}
					msg.Data.Person = p;
				}
			});
			// Runs after every field is filled, so the caller can overwrite any of them, including
			// the token and level.
			editMessageAction.NCall(msg);
			// A new client is created per call; Execute blocks until the response arrives, and the
			// caller must check that response for success.
			var client = new RestClient(this.GetUrl());
			var req = new RestRequest(Method.POST);
			// This serializer must honor the JsonProperty names and null rules on the message
			// classes for the field names to match.
			req.JsonSerializer = new RestSharpJsonNetSerializer();
			req.RequestFormat = DataFormat.Json;
			req.AddBody(msg);
			return client.Execute(req);
		}

		/// <summary>
		/// The level helpers differ only in the fixed level string they pass to SendMessage.
		/// </summary>
		public IRestResponse SendDebug(string message, string fingerprint = null, Action<RollbarMessage> editMessageAction = null)
		{
			return this.SendMessage(message, "debug", fingerprint, editMessageAction);
		}

		public IRestResponse SendInfo(string message, string fingerprint = null, Action<RollbarMessage> editMessageAction = null)
		{
			return this.SendMessage(message, "info", fingerprint, editMessageAction);
		}

		public IRestResponse SendWarning(string message, string fingerprint = null, Action<RollbarMessage> editMessageAction = null)
		{
			return this.SendMessage(message, "warning", fingerprint, editMessageAction);
		}

		public IRestResponse SendError(string message, string fingerprint = null, Action<RollbarMessage> editMessageAction = null)
		{
			return this.SendMessage(message, "error", fingerprint, editMessageAction);
		}
	}
}
