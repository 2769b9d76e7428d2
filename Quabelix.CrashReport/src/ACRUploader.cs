/*
 * Reads one crash file written as JSON, turns it into a BSON report and posts it to a configured
 * HTTP endpoint, retrying on error statuses. UploadAsync reads the file's UTC creation time and
 * its JSON, then BuildBsonReport calls BuildJsonReport, which also reads a version JSON file and
 * an XML bot config, both under InstallPath. The report bytes are built once and reused by every
 * attempt, and the wait between attempts goes through IAsyncDelayer. Any exception along the way
 * is logged and becomes a false result.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Quabelix.Logging;

namespace Quabelix.CrashReport
{
	public class ACRUploader : AbstractUploaderBase
	{
		private readonly HttpClient httpClient;
		private readonly IFileStreamFactory fileStreamFactory;
		private readonly IFile fileWrapper;
		private readonly IAsyncDelayer delayer;

		public ACRUploader(ILogger logger, HttpClient httpClient, IAsyncDelayer delayer, IFileStreamFactory fileStreamFactory, IFile fileWrapper, string[] extensions, Uri acrUrl, string installPath, string versionPath, string botConfigPath) : base(extensions)
		{
			Logger = logger;
			this.AcrAddress = acrUrl;
			this.InstallPath = installPath;
			this.VersionPath = versionPath;
			this.BotConfigPath = botConfigPath;
			this.httpClient = httpClient;
			this.fileStreamFactory = fileStreamFactory;
			this.fileWrapper = fileWrapper;
			this.delayer = delayer;
		}

		private ILogger Logger { get; }

		private Uri AcrAddress { get; }

		private string InstallPath { get; }

		private string VersionPath { get; }

		private string BotConfigPath { get; }

		public override async Task<bool> UploadAsync(string path)
		{
			try
			{
				// The file's creation time, not the current time, becomes the report's Date, so a
				// late or retried upload still carries when the crash file was written.
				DateTime creationTime = fileWrapper.GetCreationTimeUtc(path);
				JObject exceptionInfo = LoadJsonFile(path);
				byte[] report = BuildBsonReport(exceptionInfo, creationTime);

				// At most five attempts. A status of 400 or above waits and tries again, and any
				// other status ends the loop at once: success returns true, while a non-error,
				// non-success status such as a redirect returns false with no retry. After a fifth
				// failing attempt the delay still runs before the loop exits with false.
				var cnt = 0;
				while (cnt < 5)
				{
					cnt++;

					// Content and request are rebuilt on each pass because HttpClient will not
					// send the same HttpRequestMessage twice.
					var content = new ByteArrayContent(report);
					content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

					var uploadRequest = new HttpRequestMessage(HttpMethod.Post, AcrAddress) {
						Headers =
						{
							{ "X-Acr-Tag-Product", "teams-connector" }
						},
						Content = content
					};

					HttpResponseMessage response = await httpClient.SendAsync(uploadRequest).ConfigureAwait(false);
					uploadRequest.Dispose();

					if (!response.IsSuccessStatusCode)
					{
						Logger.Warn()
							.Message("Failed to upload exception to ACR server")
							.Set("FileName", Path.GetFileName(path))
							.Set("StatusCode", response.StatusCode)
							.Set("Reason", response.ReasonPhrase)
							.Write();
					}
					if ((int)response.StatusCode >= 400)
					{
						// Retry-After is read as whole seconds, so "30" waits 30 seconds. A value
						// that does not parse, such as an HTTP-date, leaves TryParse at 0, and 0
						// falls back to the 10 second default.
						var secondsToWait = 10;
						if (response.Headers.TryGetValues("Retry-After", out var values))
						{
							int.TryParse(values.First(), out secondsToWait);
							if (secondsToWait == 0)
							{
								secondsToWait = 10;
							}
						}

						await delayer.DelayAsync(secondsToWait).ConfigureAwait(false);
						continue;
					}

					return response.IsSuccessStatusCode;
				}

				return false;
			}
			catch (Exception ex)
			{
				Logger.Error()
					.Message("Failed to upload exception to ACR server")
					.Set("FileName", Path.GetFileName(path))
					.Exception(ex)
					.Write();
				return false;
			}
		}

		public byte[] BuildBsonReport(JObject exceptionInfo, DateTime crashGenerated)
		{
			JObject objJson = BuildJsonReport(exceptionInfo, crashGenerated);
			var ms = new MemoryStream();
			using (var writer = new BsonDataWriter(ms))
			{
				var serializer = new JsonSerializer();
				serializer.Serialize(writer, objJson);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Reads the keys that FileSystemExceptionDumper writes. The version JSON, extended with
		/// fqdn and local-ip from the bot config, is stored as one compact JSON string rather than
		/// as a nested object.
		/// </summary>
		public JObject BuildJsonReport(JObject exceptionInfo, DateTime crashTime)
		{
			JObject nonfreeKernelModules = LoadVersion();
			XmlDocument config = LoadBotConfig();
			var objJson = new JObject();

			// The leading // matches the node anywhere in the document, and a missing node gives
			// null through ?. instead of throwing.
			nonfreeKernelModules["fqdn"] = config.DocumentElement
				.SelectSingleNode("//botConfig/serviceFqdn")?.InnerText;
			nonfreeKernelModules["local-ip"] = config.DocumentElement
				.SelectSingleNode("//botConfig/instancePublicIPAddress")?.InnerText;
			objJson["DistroRelease"] = "Microsoft Windows";
			objJson["Uname"] = Environment.OSVersion.ToString();
			objJson["ExecutablePath"] = exceptionInfo["CodeBase"];
			objJson["ProcCmdline"] = exceptionInfo["CommandLine"];
			objJson["ProcCwd"] = exceptionInfo["CurrentDirectory"];
			objJson["Date"] = crashTime.ToString("r", CultureInfo.InvariantCulture);
			objJson["ProcStatus"] = string.Empty;
			objJson["NonfreeKernelModules"] = nonfreeKernelModules.ToString(Newtonsoft.Json.Formatting.None);
			objJson["Stacktrace"] = exceptionInfo["ExceptionToString"];
			objJson["Title"] = GetCrashTitle((string)exceptionInfo["ExceptionToString"]);

			JToken stackReferences = exceptionInfo["Exception"]?["StackReferences"];
			if (stackReferences != null)
			{
				objJson["Stacktrace"] = objJson["Stacktrace"] + "\n\r\n\r ------ STACK REFERENCES ----- \n\r" + stackReferences;
			}

			return objJson;
		}

		public JObject LoadJsonFile(string path)
		{
			using (Stream fs = fileStreamFactory.Create(path, FileMode.Open))
			using (var file = new StreamReader(fs))
			using (var dataReader = new JsonTextReader(file))
			{
				return JObject.Load(dataReader);
			}
		}

		/// <summary>
		/// The title is the first line of the stack trace, capped at 190 characters. A 250
		/// character first line gives its first 190 characters, and text without a newline is used
		/// whole up to the cap. An empty string, or one that starts with a newline, gets the fixed
		/// fallback title.
		/// </summary>
		private static string GetCrashTitle(string stacktrace)
		{
			int breakLineIndex = stacktrace.IndexOf('\n');
			if (breakLineIndex == -1) breakLineIndex = stacktrace.Length;
			if (breakLineIndex > 190) breakLineIndex = 190;

			string title = stacktrace.Substring(0, breakLineIndex);
			if (string.IsNullOrEmpty(title)) title = "Unknown Teams Connector exception";
			return title;
		}

		private JObject LoadVersion()
		{
			return LoadJsonFile(Path.Combine(InstallPath, VersionPath));
		}

		/// <summary>
		/// With no XmlResolver, external resources are not fetched, and Prohibit makes Load throw
		/// on any DTD in the config.
		/// </summary>
		private XmlDocument LoadBotConfig()
		{
			var config = new XmlDocument { XmlResolver = null };
			using (Stream fs = fileStreamFactory.Create(Path.Combine(InstallPath, BotConfigPath), FileMode.Open))
			using (var file = new StreamReader(fs))
			using (var textReader = new XmlTextReader(file) { DtdProcessing = DtdProcessing.Prohibit })
			{
				config.Load(textReader);
				return config;
			}
		}
	}
}
